/*
 * Adds native engine access through an Abi object: subclasses supply the call layer, context
 * mapping and the factories for scans and their arguments. This class turns raw Abi entry points
 * into C# values. The property helpers pass a KLAV_PROPS code as uint to the matching Abi
 * function. Strings go out as NUL-terminated UTF-8 and come back as managed strings, and binary
 * values are copied into managed arrays. Context helpers map between kav and KLAV contexts, so the
 * current running scan can be found from either kind.
 */
using SDKScan.Core.Native;
using SDKScan.Core.SdkTypes;
using SDKScan.Core.Scan;
using SDKScan.Core.Tree;
using System.Runtime.InteropServices;
using System.Text;
using static SDKScan.Core.SdkTypes.KLAV_ERR;
using static SDKScan.Core.SdkTypes.KLAV_PROPS;

namespace SDKScan.Core;

public abstract class AbstractSdkScanner : AbstractScanner
{
	public abstract Abi Abi { get; }
	
	/// <summary>
	/// Takes the entry lock so the flag isn't read in the middle of a load or unload; a thread that
	/// already holds the lock reads it directly.
	/// </summary>
	public bool IsLoaded => WithScanEntryLocked(()=>IsLoadedInternal, default);
   public abstract override SdkRunningScan CreateScan(ScanArgs args);
	//so that the user can change the options
	public abstract ScanArgs CreateLoadScanArgs(CancellationToken token);
	public abstract ScanArgs CreateFileScanArgs(string fileName, string? objectName, object? userArg, CancellationToken token);
	public abstract ScanArgs CreateMemoryScanArgs(nint data, ulong length, string? objectName, object? userArg, CancellationToken token);
	public abstract ScanArgs CreateIoScanArgs(Stream data, string? objectName, object? userArg, CancellationToken token);

	public abstract RunningScanRegistration RegisterRunningScan(pkav_context ctx, SdkRunningScan scan);
	public abstract unsafe SdkRunningScan? GetCurrentScan(kav_context* scan_ctx);

	public unsafe PKLAV_Context GetKlavContext(pkav_context ctx)
		=> new PKLAV_Context(GetKlavContext(ctx.ctx));
	public unsafe KLAV_Context* GetKlavContext(kav_context* ctx)
		=> Abi.KAV_GetKLAV_CONTEXT(ctx);

	public abstract unsafe kav_context* GetKavContext(KLAV_Context* ctx);

	/// <summary>
	/// The native call writes into a local because an out parameter's address can't be taken
	/// without pinning; the raw result is cast to KLAV_ERR.
	/// </summary>
	public unsafe KLAV_ERR GetObjectSize(kav_context* kavCtx, out ulong size)
	{
		ulong size2 = 0;
		var res = (KLAV_ERR) Abi.KAV_GetObjectSize(kavCtx, &size2);
		size = size2;
		return res;
	}

	/// <summary>
	/// Resolves the node's KLAV context to its kav context first.
	/// </summary>
	public unsafe KLAV_ERR GetObjectSize(ScanNode node, out ulong size)
		=> GetObjectSize(GetKavContext(node.Context.ctx), out size);


	public unsafe string GetObjectName(kav_context* kavCtx)
		=> new(Abi.KAV_GetObjectName(kavCtx));

	/// <summary>
	/// A null native pointer gives null, keeping "absent" distinct from an empty string.
	/// </summary>
	internal unsafe string? GetPropertyStr(KLAV_Properties* param, KLAV_PROPS code)
	{
		sbyte* ptr = Abi.KAV_GetPropertyStr(param, (uint)code);
		return ptr != null ? new string(ptr) : null;
	}

	/// <summary>
	/// A null pointer and a zero size both give null, so an empty binary value and a missing one
	/// look the same to callers.
	/// </summary>
	internal unsafe byte[]? GetPropertyBin(KLAV_Properties* param, KLAV_PROPS code)
	{
		ulong size = 0;
		byte* ptr = Abi.KAV_GetPropertyBin(param, (uint)code, &size);
		if (ptr == null || size == 0)
			return null;

		byte[] ret = new byte[size];
		Marshal.Copy(new IntPtr(ptr), ret, 0, (int) size);
		return ret;
	}

	internal unsafe int SetPropertyInt(KLAV_Properties* param, KLAV_PROPS code, int value)
		=> Abi.KAV_SetPropertyInt(param, (uint)code, value);

	internal unsafe int SetPropertyLong(KLAV_Properties* param, KLAV_PROPS code, long value)
		=> Abi.KAV_SetPropertyLong(param, (uint)code, value);
	
	internal unsafe int SetPropertyULong(KLAV_Properties* param, KLAV_PROPS code, ulong value)
		=> Abi.KAV_SetPropertyULong(param, (uint)code, value);

	internal unsafe int SetPropertyTime(KLAV_Properties* param, KLAV_PROPS code, ulong value)
		=> Abi.KAV_SetPropertyTime(param, (uint)code, value);

	/// <summary>
	/// The array is pinned only for the duration of the native call; by C# rules an empty array
	/// passes a null pointer.
	/// </summary>
	internal unsafe int SetPropertyBin(KLAV_Properties* param, KLAV_PROPS code, byte[] data)
	{
		fixed(byte* ptr = data)
		{
			return Abi.KAV_SetPropertyBin(param, (uint)code, new IntPtr(ptr), (ulong) data.Length);
		}
	}
	
	/// <summary>
	/// A null str makes Cstr return null, so fixed passes a null pointer to the native call.
	/// </summary>
	internal unsafe int SetPropertyStr(KLAV_Properties* param, KLAV_PROPS code, string? str)
	{
		fixed(byte* ptr = Cstr(str))
		{
			return Abi.KAV_SetPropertyStr(param, (uint)code, new IntPtr(ptr));
		}
	}

	/// <summary>
	/// Converts to UTF-8 and appends a terminator: "ab" becomes 0x61 0x62 0x00. The extra byte
	/// stays zero because new arrays are zero-filled.
	/// </summary>
	public static byte[]? Cstr(string? str)
	{
		if(str == null)
			return null;

		byte[] strBytes = Encoding.UTF8.GetBytes(str);
		byte[] ret = new byte[strBytes.Length + 1];
		Array.Copy(strBytes, ret, strBytes.Length);
		return ret;
	}

	internal unsafe int GetPropertyInt(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyInt(param, (uint)code);
	
	internal unsafe uint GetPropertyUInt(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyUInt(param, (uint)code);

	internal unsafe long GetPropertyLong(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyLong(param, (uint)code);
	
	internal unsafe ulong GetPropertyULong(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyULong(param, (uint)code);

	internal unsafe ulong GetPropertyTime(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyTime(param, (uint)code);

	internal unsafe void* GetPropertyPtr(KLAV_Properties* param, KLAV_PROPS code)
		=> Abi.KAV_GetPropertyPtr(param, (uint)code);


	/// <summary>
	/// Maps the KLAV context to its kav context, then defers to the subclass lookup.
	/// </summary>
	public unsafe SdkRunningScan? GetCurrentScan(PKLAV_Context ctx)
	{
		kav_context* kavCtx = GetKavContext(ctx.ctx);
		return GetCurrentScan(kavCtx);
	}
}
