/*
 * Coordinates scans against native bases that a subclass loads and unloads. A reentrant entry
 * lock, made of a semaphore plus its owning thread, serializes starting a scan with loading and
 * unloading the bases, while a set of scanning threads tracks scans in progress. Scan builds a
 * running scan, registers the calling thread and loads the bases if needed, all under the lock. It
 * then runs PerformScanTree outside the lock, so scans on different threads overlap. When a scan
 * ends, the thread is removed and ThreadExited is signalled, which wakes unload and reload while
 * they wait for the set to empty.
 */
using SDKScan.Core.Scan;
using SDKScan.Core.SdkTypes;
using SDKScan.Core.Tree;

namespace SDKScan.Core;

public abstract class AbstractScanner : IDisposable
{
	protected abstract bool IsLoadedInternal { get;  }
	
	protected abstract void LogMessage(TRACE_LEVEL level, string text, Exception? e);
	
	protected abstract void UnloadBasesInternal();
	protected abstract void ReloadBasesInternal(CancellationToken token);
	
	/// <summary>
	/// Set once by Dispose; ReloadBases refuses to run after it.
	/// </summary>
	bool IsDisposed = false;
	
	/// <summary>
	/// Threads now inside a scan, guarded by locking the set itself; a thread appears at most once
	/// because nested scans on one thread are rejected.
	/// </summary>
	readonly HashSet<Thread> ScanningThreads = new HashSet<Thread>();
	/// <summary>
	/// Auto-reset and initially signalled; every exiting scan sets it so a waiting unload rechecks
	/// the count.
	/// </summary>
	readonly AutoResetEvent ThreadExited = new AutoResetEvent(true);
	SemaphoreSlim ScanEntrySemaphore = new SemaphoreSlim(1);
	/// <summary>
	/// Owner of ScanEntrySemaphore, letting the owning thread re-enter without waiting on itself.
	/// </summary>
	Thread? LockedBy = null;
	
	/// <summary>
	/// Reentrant: when the current thread already owns the lock, as with ReloadBases calling into
	/// WaitAndUnloadBases, cb runs directly and only the outermost call releases. If Wait is
	/// cancelled it throws before acquiring, so nothing is released.
	/// </summary>
	protected T WithScanEntryLocked<T>(Func<T> cb, CancellationToken token)
	{
		bool wasAlreadyLocked = true;
		if (LockedBy != Thread.CurrentThread)
		{
			wasAlreadyLocked = false;
			ScanEntrySemaphore.Wait(token);
			LockedBy = Thread.CurrentThread;
		}
		try
		{
			return cb.Invoke();
		}
		finally
		{
			if(wasAlreadyLocked == false)
			{
				LockedBy = null;
				ScanEntrySemaphore.Release();
			}
		}
	}
	/// <summary>
	/// Adapts an Action to the Func overload with a dummy result of 0.
	/// </summary>
	protected void WithScanEntryLocked(Action cb, CancellationToken token) => WithScanEntryLocked(new Func<int>(()=> { cb.Invoke(); return 0; }), token);
	
	ScanTree? ScanInternal(AbstractRunningScan scan, string action)
	{
		WithScanEntryLocked(new Action(()=> {
			lock(ScanningThreads)
			{
				// Rejected because a thread stays in the set only once, and the inner scan's
				// finally would remove the outer registration.
				if(ScanningThreads.Contains(Thread.CurrentThread))
					throw new Exception("Cannot start scan on a thread that is already scanning");
			}
			// Loading happens under the entry lock, so no other scan can register while the bases
			// are replaced.
			if (!this.IsLoadedInternal) //am I loaded, let's load ourself
			{
				WaitAndUnloadBases(scan.Token); //unload all of the reming
				ReloadBasesInternal(scan.Token); //load again
			}
			// Checked before registering, so a cancelled scan never enters the set.
			scan.Token.ThrowIfCancellationRequested();
			//We are allright
			lock (ScanningThreads)
			{
				ScanningThreads.Add(Thread.CurrentThread);
			}
		}), scan.Token);
		// Runs outside the entry lock; only scan entry is serialized.
		try
		{
			scan.Initialize();
			ScanTree? tree = PerformScanTree(scan, action);
			scan.Token.ThrowIfCancellationRequested();
			return tree;
		}
		finally
		{
			// Removal in finally keeps a failed scan from blocking unload forever.
			lock (ScanningThreads)
			{
				ScanningThreads.Remove(Thread.CurrentThread);
				ThreadExited.Set(); //we are exiting the thread, and maybe someone waiting us
			}
		}
	}
	
	/// <summary>
	/// A null running scan yields a null tree; the scan is disposed after the tree is built.
	/// </summary>
	public ScanTree? Scan(ScanArgs args, string action)
	{
		using var scan = CreateScan(args);

		if(scan == null)
			return null;

		return ScanInternal(scan, action);
	}
	
	protected abstract ScanTree? PerformScanTree(AbstractRunningScan scan, string action);
	
	public abstract AbstractRunningScan CreateScan(ScanArgs args);
	
	/// <summary>
	/// Polls the set's count under the lock and returns at zero. A thread that is itself scanning
	/// would wait for itself, so it throws instead.
	/// </summary>
	void InterlockedWaitForScanners(CancellationToken token)
	{
		//wait for scanners until they are removed from the set
		WaitHandle[]? waitHandles = null;
		while (true)
		{
			int count = 0;
			lock (ScanningThreads) //is releasing/locking frequentrly rather
			{
				if(ScanningThreads.Contains(Thread.CurrentThread))
					throw new Exception("Cannot wait for exiting all scans from thread that is currently scanning");
				count = ScanningThreads.Count;
			}
			if (count == 0)
				break;

			if (waitHandles == null)
				waitHandles = new WaitHandle[]{ThreadExited, token.WaitHandle};

			// Several exits before a wait collapse into one signal; the loop rechecks the count,
			// and the 5-second timeout bounds each wait.
			WaitHandle.WaitAny(waitHandles, TimeSpan.FromSeconds(5.0));
			token.ThrowIfCancellationRequested();
		}
	}

	public void UnloadBases()
	{
		WithScanEntryLocked(new Action(()=>WaitAndUnloadBases(default(CancellationToken))), default(CancellationToken));
	}

	/// <summary>
	/// Callers hold the entry lock, so no new scan can register between the wait and the unload.
	/// </summary>
	protected void WaitAndUnloadBases(CancellationToken token)
	{
		//wait
		InterlockedWaitForScanners(token);
		//destory (modify load count, etc)
		if(!IsLoadedInternal)
			return;

		UnloadBasesInternal();
	}

	public void ReloadBases()
	{
		ReloadBases(default(CancellationToken));
	}

	public void ReloadBases(CancellationToken token)
	{
		WithScanEntryLocked(new Action(()=> {
			if(IsDisposed)
				throw new ObjectDisposedException("AbstractScanner");
			WaitAndUnloadBases(token);
			ReloadBasesInternal(token); //load again
		}), token);
		token.ThrowIfCancellationRequested();
	}

	public void Log(TRACE_LEVEL level, String text, Exception? e)
	{
		try
		{
			LogMessage(level, text, e);
		}
		catch{}
	}

	public void OnScanDisposed(AbstractRunningScan s)
	{
		try
		{
			ScanDisposed(s);
		}
		catch(Exception e)
		{
			Log(TRACE_LEVEL.ERROR, "Error while closing running scan", e);
		}
	}
	
	protected virtual void ScanDisposed(AbstractRunningScan s)
	{}

	/// <summary>
	/// IsDisposed is set before UnloadBases, which still blocks until every running scan has
	/// exited.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if(!IsDisposed)
		{
			IsDisposed = true;
			UnloadBases();
			ScanEntrySemaphore?.Dispose();
			ScanEntrySemaphore = null;
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
	}

	
}
