/*
 * Drives a native scanning engine through the Abi object: it creates a native session, loads bases
 * from the manifest, kdl and temp paths, and runs scans whose native callbacks are routed back to
 * managed RunningScan objects. CreateCallback turns managed delegates into function pointers and
 * keeps them alive in the Callbacks table until DestroyCallback or Dispose frees them.
 * RegisterRunningScan stores such a pointer as context data, and ScanCallback reads it back
 * through GetCurrentScan; during base loading, FakeRootScan stands in when no context data is set.
 * UnloadBasesInternal resets the session pointer, LoadTime and BaseInfo together.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using SDKScan.Core.Scan;
using SDKScan.Core.SdkTypes;
using SDKScan.Core.Native;

namespace SDKScan.Core
{
    public partial class SdkScanner : AbstractSdkScanner
    {
        /// <summary>
        /// Receives each message that passes the LogLevel filter in LogMessage, including text
        /// forwarded by NativeLoggerCallback.
        /// </summary>
        public event Action<TRACE_LEVEL, string, Exception> LogCallback;

        /// <summary>
        /// Guards replacement of TempIoManager in SetTempIo and its disposal in Dispose.
        /// </summary>
        private object GenericSync = new object();

        public const string DefaultProductType = "NWTRSdk";
        public const string DefaultProductVersion = "2.0";

        /// <summary>
        /// Name/value store that is only read or written under a lock on itself; the constructor
        /// seeds ProductType and ProductVersion here.
        /// </summary>
        private readonly Dictionary<string, string> EnvVars
            = new Dictionary<string, string>();

        /// <summary>
        /// Maps each delegate handed to native code to the GCHandle that keeps it from being
        /// collected and to the function pointer made from it. A delegate appears at most once, so
        /// repeated CreateCallback calls return the same pointer.
        /// </summary>
        private readonly Dictionary<Delegate, (GCHandle, IntPtr)> Callbacks
            = new Dictionary<Delegate, (GCHandle, IntPtr)>();

        private Abi ScannerAbi;
        public override Abi Abi => ScannerAbi;

        /// <summary>
        /// Null while no bases are loaded; IsLoadedInternal tests exactly this, and both LoadBases
        /// on failure and UnloadBasesInternal set it back to null.
        /// </summary>
        private unsafe KAV_Session* sdkSession;
        public readonly bool Silent;
        public readonly bool Info;

        public readonly string KdlPath;
        public readonly string MftPath;
        public readonly string TmpPath;

        protected override unsafe bool IsLoadedInternal => sdkSession != null;

        private DateTime _LoadTime;
        /// <summary>
        /// Holds DateTime.MinValue until ReloadBasesInternal succeeds, and again after
        /// UnloadBasesInternal.
        /// </summary>
        public DateTime LoadTime => WithScanEntryLocked(() =>
        {
            return _LoadTime;
        });

        /// <summary>
        /// Starts at TRACE_LEVEL.MAX, so until LogLevel is set, LogMessage passes only messages
        /// whose level compares at or above MAX.
        /// </summary>
        private TRACE_LEVEL _LogLevel;
        public TRACE_LEVEL LogLevel
        {
            get => _LogLevel;
            set => SetLogLevel(value);
        }

        private KavBaseInfo _BaseInfo;
        /// <summary>
        /// Built on first read and cached; UnloadBasesInternal clears the cache so the next read
        /// rebuilds it for the new session.
        /// </summary>
        public KavBaseInfo BaseInfo => _BaseInfo ?? (_BaseInfo = GetBaseInfo());

        protected unsafe KAV_Session* Session => sdkSession;

        public SdkScanner(string mft, string kdl, string tmp, bool needInfo, bool needSilent)
            : this(new BaseParams(mft, kdl, tmp, needInfo, needSilent))
        {

        }

        private RunningScan FakeRootScan = null;
        private TempIoObjectManager TempIoManager = null;

        /// <summary>
        /// Checks run in order: null param or Abi, then a null manifest path, then the ABI version.
        /// The kdl and temp paths are stored unchecked and may be null.
        /// </summary>
        public SdkScanner(BaseParams param)
        {
            if (param?.Abi == null)
                throw new ArgumentNullException(nameof(param), "Invalid abi or parameters");

            if (param.MftPath == null)
                throw new ArgumentNullException(nameof(param), "Invalid manifest path");

            if (!param.Abi.CheckVersion())
                throw new NotImplementedException($"Abi version check failed ({param.Abi.GetVersion()})");

            this._LoadTime = DateTime.MinValue;
            this._LogLevel = TRACE_LEVEL.MAX;

            this.KdlPath = param.KdlPath;
            this.MftPath = param.MftPath;
            this.TmpPath = param.TmpPath;
            this.Silent = param.Silent;
            this.Info = param.Info;
            this.ScannerAbi = param.Abi;

            // Seeds the environment store with the default product type and version; callers can
            // override them later through SetProductType and SetProductVersion.
            this.SetProductType(DefaultProductType);
            this.SetProductVersion(DefaultProductVersion);
        }

        /// <summary>
        /// Reverses RegisterRunningScan. The top context's data is the function pointer made from a
        /// registration's ScanGetter, so it is turned back into a DGetRunningScan delegate and
        /// called to obtain the scan. Returns null when there is no top context or no data, and
        /// ScanCallback then tries FakeRootScan.
        /// </summary>
        public override unsafe SdkRunningScan GetCurrentScan(kav_context* scan_ctx)
        {
            var ctx = Abi.KAV_GetTopContext(scan_ctx);
            if (ctx == null)
                return null;

            var cbPut = Abi.KAV_GetContextData(ctx);
            if (cbPut == null)
                return null;

            return Marshal.GetDelegateForFunctionPointer<RunningScanRegistration.DGetRunningScan>(new IntPtr(cbPut))();
        }

        public override unsafe RunningScanRegistration RegisterRunningScan(pkav_context ctx, SdkRunningScan scan)
        {
            // The getter closes over scan, so the pointer stored in the native context always
            // yields this instance.
            var reg = new RunningScanRegistration(KLAV_ERR.KAV_OK, this, () => scan);

            // CreateCallback keeps the delegate alive in Callbacks, so the pointer stays callable
            // while native code holds it.
            var putCb = CreateCallback(reg.ScanGetter);
            if (putCb == IntPtr.Zero)
                reg.Err = KLAV_ERR.KAV_EUNEXPECTED;
            else
                reg.Err = Abi.KAV_SetContextData(ctx.ctx, putCb.ToPointer());

            return reg;
        }

        private unsafe KLAV_ERR ScanCallback(void* opaque, kav_context* scan_ctx, uint code, KLAV_Properties* param)
        {
            // Converted before the try so that the catch can include it in the log message.
            var cb_code = (KAV_CB_CODE)code;

            try
            {
                // FakeRootScan is set only during LoadBases, so outside base loading a context
                // with no registered data ends in the exception below.
                var scan = GetCurrentScan(scan_ctx)
                    ?? FakeRootScan
                    ?? throw new Exception("Scan error: cannot get .net scan instance in cb");

                return scan.ScanCallback(new pkav_context(scan_ctx), cb_code, new PKLAV_Properties(param));
            }
            catch (Exception e)
            {
                Log(TRACE_LEVEL.ERROR, $"Error on callback {cb_code}", e);
                return KLAV_ERR.KAV_EUNKNOWN;
            }
        }

        /// <summary>
        /// Returns the cached pointer when the delegate is already registered; otherwise it
        /// allocates a GCHandle and records both. The handle stops the garbage collector from
        /// reclaiming the delegate while native code still calls through the pointer.
        /// </summary>
        public IntPtr CreateCallback(Delegate d)
        {
            lock (Callbacks)
            {
                if (Callbacks.TryGetValue(d, out var toret))
                    return toret.Item2;

                var handle = GCHandle.Alloc(d);
                var ptr = Marshal.GetFunctionPointerForDelegate(d);
                Callbacks[d] = (handle, ptr);
                return ptr;
            }
        }

        /// <summary>
        /// Unknown delegates are ignored. After this call, native code must no longer call the
        /// pointer from CreateCallback, because the delegate may be collected.
        /// </summary>
        public void DestroyCallback(Delegate d)
        {
            lock (Callbacks)
            {
                if (Callbacks.ContainsKey(d))
                {
                    var t = Callbacks[d];
                    t.Item1.Free();
                    Callbacks.Remove(d);
                }
            }
        }

        /// <summary>
        /// The native level is cast straight to TRACE_LEVEL and the text is read as a
        /// null-terminated string; the level filter then decides whether it reaches LogCallback.
        /// </summary>
        private unsafe KLAV_ERR NativeLoggerCallback(void* scanner, int level, sbyte* text)
        {
            Log((TRACE_LEVEL)level, new string(text), null);
            return KLAV_ERR.KAV_OK;
        }

        /// <summary>
        /// A message is delivered only when its level is at or above the configured LogLevel; with
        /// no subscriber, nothing happens.
        /// </summary>
        protected override void LogMessage(TRACE_LEVEL level, string text, Exception e)
        {
            if (_LogLevel <= level)
                LogCallback?.Invoke(level, text, e);
        }

        /// <summary>
        /// Updates the level and passes the current session to SetLogger inside
        /// WithScanEntryLocked, the same wrapper that LoadTime and GetBaseInfo use.
        /// </summary>
        private unsafe void SetLogLevel(TRACE_LEVEL level)
        {
            WithScanEntryLocked(() =>
            {
                _LogLevel = level;
                SetLogger(sdkSession);
            });
        }

        /// <summary>
        /// Disposes the previous manager before replacing it; a null factory only removes it.
        /// </summary>
        public void SetTempIo(Func<Stream> factory)
        {
            lock (GenericSync)
            {
                TempIoManager?.Dispose();
                TempIoManager = (factory == null)
                    ? null
                    : new TempIoObjectManager(this, factory);
            }
        }

        private KavBaseInfo GetBaseInfo()
            => WithScanEntryLocked(() => new KavBaseInfo(this));

        public unsafe override kav_context* GetKavContext(KLAV_Context* ctx)
            => Abi.KAV_GetContext(sdkSession, ctx);

        public unsafe KLAV_Engine* GetKlavEngine() => Abi.KAV_GetKlavEngine(sdkSession);

        internal unsafe KLAV_ERR CreateContext(kav_context** ctx)
            => Abi.KAV_CreateContext(sdkSession, null, ctx);
        internal unsafe KLAV_ERR DestroyContext(kav_context* ctx)
            => Abi.KAV_DestroyContext(ctx);

        public void SetProductType(string type) => SetEnvVar("ProductType", type);
        public void SetProductVersion(string v) => SetEnvVar("ProductVersion", v);

        public string GetProductType() => GetEnvVar("ProductType");
        public string GetProductVersion() => GetEnvVar("ProductVersion");

        /// <summary>
        /// A null name yields null instead of the exception Dictionary would throw, and a missing
        /// name also yields null.
        /// </summary>
        public string GetEnvVar(string name)
        {
            if (name == null)
                return null;

            lock (EnvVars)
            {
                return EnvVars.ContainsKey(name) ? EnvVars[name] : null;
            }
        }

        /// <summary>
        /// A null value removes the entry instead of storing null, so GetEnvVar cannot tell an
        /// unset name from a removed one. A null name is not checked here, and Dictionary throws
        /// ArgumentNullException for it.
        /// </summary>
        public void SetEnvVar(string name, string value)
        {
            lock (EnvVars)
            {
                if (value == null)
                {
                    if (EnvVars.ContainsKey(name))
                        EnvVars.Remove(name);
                }
                else
                {
                    EnvVars[name] = value;
                }
            }
        }

        /// <summary>
        /// Reads up to buf.Length bytes at pos from the object behind the node's scan context; read
        /// receives the count the native call reports. buf must hold at least one byte, since
        /// taking &amp;buf[0] of an empty span throws.
        /// </summary>
        public unsafe KLAV_ERR ReadObjectData(Tree.ScanNode node, long pos, Span<byte> buf, out int read)
        {
            KLAV_ERR ret;

            uint rd = 0;
            var ctx = GetKavContext(node.Context.ctx);
            fixed (byte* b = &buf[0])
            {
                ret = Abi.KAV_ReadObjectData(ctx, pos, b, (uint)buf.Length, &rd);
            }

            read = (int)rd;
            return ret;
        }

        public string DefaultStreamName(Stream data)
        {
            return $"sio://{(uint)data.GetHashCode():x8}";
        }

        /// <summary>
        /// These overloads fill in defaults: no object name (streams get DefaultStreamName
        /// instead), then a default CancellationToken.
        /// </summary>
        public Tree.ScanTree Scan(string fileName, string action, object userArg)
            => Scan(fileName, action, userArg, (string)null);
        public Tree.ScanTree Scan(byte[] data, string action, object userArg)
            => Scan(data, action, userArg, (string)null);
        public Tree.ScanTree Scan(Stream data, string action, object userArg)
            => Scan(data, action, userArg, DefaultStreamName(data));

        public Tree.ScanTree Scan(string fileName, string action, object userArg, string objectName)
            => Scan(fileName, action, userArg, objectName, default(CancellationToken));
        public Tree.ScanTree Scan(byte[] data, string action, object userArg, string objectName)
            => Scan(data, action, userArg, objectName, default(CancellationToken));
        public Tree.ScanTree Scan(Stream data, string action, object userArg, string objectName)
            => Scan(data, action, userArg, objectName, default(CancellationToken));

        /// <summary>
        /// Returns null when CreateFileScanArgs rejects a null or empty file name; the args are
        /// disposed once the tree is built.
        /// </summary>
        public virtual Tree.ScanTree Scan(string fileName, string action, object userArg, string objectName, CancellationToken token)
        {
            using (var args = CreateFileScanArgs(fileName, objectName, userArg, token))
            {
                if (args == null)
                    return null;

                return Scan(args, action);
            }
        }

        /// <summary>
        /// The array stays pinned for the whole scan because the native side reads it through a raw
        /// pointer. An empty array pins to a null pointer, so CreateMemoryScanArgs returns null and
        /// so does this method.
        /// </summary>
        public virtual unsafe Tree.ScanTree Scan(byte[] data, string action, object userArg, string objectName, CancellationToken token)
        {
            fixed (byte * d = data)
            {
                using (var args = CreateMemoryScanArgs(new IntPtr(d), (ulong)data.Length, objectName, userArg, token))
                {
                    if (args == null)
                        return null;

                    return Scan(args, action);
                }
            }
        }

        public virtual Tree.ScanTree Scan(Stream data, string action, object userArg, string objectName, CancellationToken token)
        {
            using (var args = CreateIoScanArgs(data, objectName, userArg, token))
            {
                if (args == null)
                    return null;

                return Scan(args, action);
            }
        }

        public override RunningScan CreateScan(ScanArgs args)
        {
            if (args == null)
                return null;

            return new RunningScan(this, args);
        }

        /// <summary>
        /// The scan is registered in its own native context before ScanTree runs, so callbacks
        /// during the scan resolve to it through GetCurrentScan. The registration is disposed when
        /// the tree is done or an exception leaves. A failed registration throws, with the error
        /// code shown as eight hex digits.
        /// </summary>
        protected override unsafe Tree.ScanTree PerformScanTree(AbstractRunningScan scan, string action)
        {
            if (!(scan is RunningScan rscan))
                throw new InvalidCastException(nameof(scan));

            using (var reg = RegisterRunningScan(new pkav_context(rscan.Ctx), rscan))
            {
                if (reg.Err != KLAV_ERR.KAV_OK)
                    throw new InvalidOperationException("Failed to register running scan: " + ((uint)reg.Err).ToString("x8"));

                return scan.ScanTree(action);
            }
        }

        public override ScanArgs CreateLoadScanArgs(CancellationToken token)
        {
            return new LoadScanArgs(this, token);
        }

        /// <summary>
        /// Each of these factories returns null for input it cannot scan: a null or empty file
        /// name, a zero pointer or length, or a null stream.
        /// </summary>
        public override ScanArgs CreateFileScanArgs(string fileName, string objectName, object userArg, CancellationToken token)
        {
            if (fileName == null || fileName.Length == 0)
                return null;

            return new FileScanArgs(this, fileName, objectName, userArg, token);
        }

        public override ScanArgs CreateMemoryScanArgs(IntPtr data, ulong length, string objectName, object userArg, CancellationToken token)
        {
            if (data == IntPtr.Zero || length == 0)
                return null;

            return new MemoryScanArgs(this, data, length, objectName, userArg, token);
        }

        public override ScanArgs CreateIoScanArgs(Stream data, string objectName, object userArg, CancellationToken token)
        {
            if (data == null)
                return null;

            return new IoScanArgs(this, data, objectName, userArg, token);
        }

        /// <summary>
        /// Passes null for both leading arguments and hands back whatever session pointer the ABI
        /// wrote, even when it reports an error.
        /// </summary>
        protected unsafe virtual KLAV_ERR CreateKavSession(out KAV_Session* sess)
        {
            KAV_Session* tmp = null;
            var toret = Abi.KAV_CreateSession(null, null, &tmp);

            sess = tmp;
            return toret;
        }

        /// <summary>
        /// Hook for subclasses, run by PreloadCallbackInternal after the debug flags are set; by
        /// default it returns KAV_OK without changes. An exception thrown here is logged and turned
        /// into KAV_EUNEXPECTED.
        /// </summary>
        protected virtual KLAV_ERR PreloadCallback(PKLAV_Engine engine, PropertyAccessor props)
        {
            return KLAV_ERR.KAV_OK;
        }

        /// <summary>
        /// Keeps the engine's existing debug flags and ORs in extra bits: INFO adds the VHS stats
        /// flag and DEBUG adds the event scan flag. With neither set, the value is written back
        /// unchanged.
        /// </summary>
        private void EnablePreloadFlagsStats(PropertyAccessor props, PreloadFlags flags)
        {
            int t = props.GetPropertyInt(KLAV_PROPS.ENGINE_DEBUG_FLAGS);
            if ((flags & PreloadFlags.INFO) != 0)
                t |= RunningScan.KLAV_DEBUG_F_VHS_STATS;

            if ((flags & PreloadFlags.DEBUG) != 0)
                t |= RunningScan.KLAV_DEBUG_F_EVT_SCAN;

            props.SetPropertyInt(KLAV_PROPS.ENGINE_DEBUG_FLAGS, t);
        }

        private unsafe KLAV_ERR PreloadCallbackInternal(IntPtr arg, KLAV_Engine* engine, KLAV_Properties* props)
        {
            // arg carries the PreloadFlags that EnablePreloadCallbacks packed into the
            // pointer-sized callback argument.
            var pflags = (PreloadFlags)(int)arg;
            var eprops = new PropertyAccessor(this, props);
            EnablePreloadFlagsStats(eprops, pflags);

            KLAV_ERR ret;
            try
            {
                ret = PreloadCallback(new PKLAV_Engine(engine), eprops);
            }
            catch (Exception e)
            {
                Log(TRACE_LEVEL.ERROR, "error in preload callback", e);
                ret = KLAV_ERR.KAV_EUNEXPECTED;
            }

            return ret;
        }

        private unsafe void EnableInternalCallbacks()
            => Abi.KAV_EnableInternalCallbacks(sdkSession);

        private unsafe KLAV_ERR EnablePreloadCallbacks(PreloadFlags flags)
        {
            // The flags travel as the callback argument, so PreloadCallbackInternal recovers them
            // without shared state.
            return Abi.KAV_SetEnginePreLoadCallback(sdkSession, CreateCallback(new PreloadFuncCallback(PreloadCallbackInternal)).ToPointer(), (IntPtr)(int)(flags));
        }

        protected unsafe KLAV_ERR SetDebugApi(KlavInterface debugApi)
        {
            return Abi.KAV_SetDebugAPI(sdkSession, debugApi.GetNativeIface().ToPointer());
        }

        protected unsafe KLAV_ERR SetEngineInterface(uint id, KlavInterface iface)
        {
            return Abi.KAV_SetEngineInterface(sdkSession, id, iface.GetNativeIface().ToPointer());
        }

        /// <summary>
        /// Internal callbacks are enabled only for INFO or DEBUG; the preload callback is installed
        /// in every case, and its result is returned.
        /// </summary>
        protected virtual KLAV_ERR PreConfigure(PreloadFlags flags)
        {
            if ((flags & PreloadFlags.INFO) != 0 ||
                (flags & PreloadFlags.DEBUG) != 0)
                EnableInternalCallbacks();

            return EnablePreloadCallbacks(flags);
        }

        private unsafe KLAV_ERR LoadBases(CancellationToken token)
        {
            KAV_load_params load_params;

            KLAV_ERR err = KLAV_ERR.KAV_OK;

            load_params.cache_dir = null;
            load_params.flags = Silent ? 8u : 0u;

            try
            {
                // Paths are converted by Cstr and kept fixed, so the pointers in load_params stay
                // valid for the whole KAV_LoadBase call.
                fixed (byte* kdl = Cstr(KdlPath))
                fixed (byte* mft = Cstr(MftPath))
                fixed (byte* tmp = Cstr(TmpPath))
                {
                    load_params.kdl_name = (sbyte*)kdl;
                    load_params.mft_name = (sbyte*)mft;
                    load_params.temp_dir = (sbyte*)tmp;

                    try
                    {
                        using (var args = CreateLoadScanArgs(token))
                        {
                            // FakeRootScan must be set before KAV_LoadBase, because callbacks made
                            // while loading have no registered scan and ScanCallback falls back to
                            // it.
                            var scan = FakeRootScan = CreateScan(args);
                            try
                            {
                                err = Abi.KAV_LoadBase(sdkSession, &load_params);
                            }
                            finally
                            {
                                scan?.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        // Cleared in finally so that later callbacks without context data throw
                        // instead of reaching a disposed scan.
                        FakeRootScan = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions while preparing or loading are logged and reported as
                // KAV_EUNEXPECTED, so they reach the failure branch below.
                Log(TRACE_LEVEL.ERROR, "unable to load bases, exception occured", e);
                err = KLAV_ERR.KAV_EUNEXPECTED;
            }

            // On failure or cancellation, the session is destroyed and nulled, which leaves
            // IsLoadedInternal false. Cancellation then surfaces as OperationCanceledException
            // after this cleanup, while a plain failure returns the error code.
            if (err != KLAV_ERR.KAV_OK || token.IsCancellationRequested)
            {
                Log(TRACE_LEVEL.ERROR, "unable to load bases: " + err.ToString("x"), null);
                Abi.KAV_DestroySession(sdkSession);
                sdkSession = null;

                token.ThrowIfCancellationRequested();
                return err;
            }
            else
                return err;
        }

        /// <summary>
        /// InitSession must produce a session first. The result of LoadBases is not read; success
        /// is judged by whether LoadBases left the session in place, and LoadTime is updated only
        /// after that check.
        /// </summary>
        protected override void ReloadBasesInternal(CancellationToken token)
        {
            if (InitSession() != KLAV_ERR.KAV_OK)
                throw new Exception("Error creating session");

            LoadBases(token);
            if (!IsLoadedInternal)
                throw new Exception("Error loading bases");

            _LoadTime = DateTime.Now;
        }

        /// <summary>
        /// Resets the session, cached base info and load time together, so BaseInfo and LoadTime
        /// cannot describe a session that is gone.
        /// </summary>
        protected unsafe override void UnloadBasesInternal()
        {
            if (sdkSession != null)
                Abi.KAV_DestroySession(sdkSession);

            sdkSession = null;
            _BaseInfo = null;
            _LoadTime = DateTime.MinValue;
        }

        /// <summary>
        /// Frees every GCHandle in Callbacks, after which native code must not call any function
        /// pointer made by CreateCallback. The Abi is disposed last, after the base class has run
        /// its own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            lock (GenericSync)
            {
                TempIoManager?.Dispose();
                TempIoManager = null;
            }

            lock (Callbacks)
            {
                foreach (var v in Callbacks.Values)
                {
                    v.Item1.Free();
                }

                Callbacks.Clear();
            }

            lock (EnvVars)
            {
                EnvVars.Clear();
            }

            Abi.Dispose();
        }

        ~SdkScanner()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }
    }
}
