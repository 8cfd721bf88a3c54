/*
 * Binds C# callers to exports of a native library through P/Invoke, covering sessions, scan
 * contexts, typed property access, callbacks and scan setup. Handles flow by type:
 * KAV_CreateSession writes a KAV_Session pointer that the session-level calls take,
 * KAV_CreateContext turns a session into a kav_context, and contexts feed the Prepare, Process,
 * data and property calls. Each import sets SetLastError, so the runtime saves the OS error value
 * right after the call for Marshal to read. Parameters are raw pointers or plain numbers, so the
 * marshaller copies and converts nothing, and callers manage the memory behind each pointer.
 */
using SDKScan.Core.SdkTypes;
using System.Runtime.InteropServices;
using CharSet = System.Runtime.InteropServices.CharSet;

namespace SDKScan.Core.Native.SdkImport;

/// <summary>
/// SDK functions needed for the "base" operations that don't require a working scanner.
/// </summary>
internal class SdkLibSysvBases
{
    /// <summary>
    /// A bare name with no extension; the runtime adds platform prefixes and suffixes when probing,
    /// such as lib and .so on Linux.
    /// </summary>
    private const string LibName = "kavsdk_sysv";

    // Static SDK prep.
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_GetVersion(KAV_version_t* version);

    /// <summary>
    /// KAV_GetContext goes the other way, from a session and a KLAV context back to a kav_context.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_Context* KAV_GetKLAV_CONTEXT(kav_context* ctx);

    /// <summary>
    /// Yields the same KLAV_Engine type that PreloadFuncCallback receives.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_Engine* KAV_GetKlavEngine(KAV_Session* session);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern kav_context* KAV_GetContext(KAV_Session* session, KLAV_Context* klavCtx);

    // KLAV: stuff for general usage: byte, int (32), set strings and things
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern sbyte* KAV_GetPropertyStr(KLAV_Properties* props, uint code);

	/// <summary>
	/// The string arrives as an IntPtr, so CharSet has no effect here; the caller must already hold
	/// the bytes in unmanaged or pinned memory.
	/// </summary>
	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyStr(KLAV_Properties* props, uint code, IntPtr b);

	/// <summary>
	/// The length comes back through psize, since the returned pointer alone carries none.
	/// </summary>
	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern byte* KAV_GetPropertyBin(KLAV_Properties* props, uint code, UInt64* psize);

	/// <summary>
	/// The caller supplies psize bytes at b.
	/// </summary>
	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyBin(KLAV_Properties* props, uint code, IntPtr b, UInt64 psize);

	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_GetPropertyInt(KLAV_Properties* props, uint code);

	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern uint KAV_GetPropertyUInt(KLAV_Properties* props, uint code);

	/// <summary>
	/// No unsigned 32-bit setter is imported here.
	/// </summary>
	[DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyInt(KLAV_Properties* props, uint code, int value);

    // KLAV: scan methods
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_PrepareMemoryScan(kav_context* ctx, void* memory, UInt64 size);
    /// <summary>
    /// fileName is a raw sbyte pointer, so the marshaller does no Ansi conversion and the caller
    /// supplies the encoded bytes.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_PrepareFileScan(kav_context* ctx, sbyte* fileName);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_PrepareIOScan(kav_context* ctx, void* io, void* arg);

    /// <summary>
    /// C# long is always 64 bits, which matches a native long only on LP64 targets such as 64-bit
    /// Linux.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyLong(KLAV_Properties* props, uint code, long value);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern long KAV_GetPropertyLong(KLAV_Properties* props, uint code);

    /// <summary>
    /// The time travels as a bare 64-bit unsigned number; its unit and epoch are not fixed here.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyTime(KLAV_Properties* props, uint code, UInt64 value);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern UInt64 KAV_GetPropertyTime(KLAV_Properties* props, uint code);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_SetPropertyULong(KLAV_Properties* props, uint code, UInt64 value);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern UInt64 KAV_GetPropertyULong(KLAV_Properties* props, uint code);

    /// <summary>
    /// Nothing here checks what the returned pointer refers to; the caller casts it.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern void* KAV_GetPropertyPtr(KLAV_Properties* props, uint code);

    /// <summary>
    /// Typed as void* rather than kav_context*, so any pointer compiles here without a cast.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern sbyte* KAV_GetObjectName(/* kav_context */ void* ctx);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern int KAV_GetObjectSize(/* kav_context */ void* ctx, UInt64* size);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_EnableInternalCallbacks(KAV_Session* session);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetDebugAPI(KAV_Session* eng, void* api);

    // KAV: write prep methods
    // Return type: may have KLAV err codes.
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_CreateSession(void* mem_ops, void* mem_ops_user_arg, KAV_Session** psession);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_DestroySession(KAV_Session* session);
    /// <summary>
    /// parms points to a KAV_load_params whose four name fields are raw pointers, so the bytes they
    /// point to must stay in place until the call returns.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_LoadBase(KAV_Session* session, KAV_load_params* parms);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetEngineInterface(KAV_Session* session, uint ifc_id, void* ifc);
    /// <summary>
    /// pfn must be a native-callable function pointer; one made from a managed delegate stays valid
    /// only while that delegate is kept reachable.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetCallbackHandler(KAV_Session* session, void* pfn, void* callback_user_arg);
    /// <summary>
    /// Unlike the other callback setters, the user argument here is an IntPtr, matching the first
    /// parameter of PreloadFuncCallback.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetEnginePreLoadCallback(KAV_Session* session, void* pfn, IntPtr callback_user_arg);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetTempIO(KAV_Session* session, void* ops, void* arg);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetLogger(KAV_Session* session, void* pfn, void* logger_user_arg);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern kav_context* KAV_GetTopContext(kav_context* context);

    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern void* KAV_GetContextData(kav_context* context);

    /// <summary>
    /// The new context is written through pctx and pairs with KAV_DestroyContext.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_CreateContext(KAV_Session* session, void* mem_ops_user_arg, kav_context** pctx);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_DestroyContext(kav_context* ctx);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetObjectName(kav_context* ctx, sbyte* fileName);

    /// <summary>
    /// settings points to a packed kav_scan_settings_t of seven uint fields, 7 × 4 = 28 bytes.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_ProcessContext(kav_context* ctx, kav_scan_settings_t* settings);
    /// <summary>
    /// Same as KAV_ProcessContext, with an added raw sbyte string.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_ProcessContextWithAction(kav_context* ctx, kav_scan_settings_t* settings, sbyte* action);

    /// <summary>
    /// Stores an opaque pointer that KAV_GetContextData returns later, so whatever it points to
    /// must outlive its use.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_SetContextData(kav_context* context, void* usr_data);
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_Properties* KAV_GetIoProperties(kav_context* context);
    /// <summary>
    /// Fills a caller-owned kav_base_info_t of 16 packed bytes.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_GetBaseInfo(KAV_Session* session, kav_base_info_t* pinfo);
    /// <summary>
    /// bufsize is a uint, capping one call's buffer at 4,294,967,295 bytes, while pos is a signed
    /// 64-bit offset.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static unsafe extern KLAV_ERR KAV_ReadObjectData(kav_context* ctx, long pos, void* buf, uint bufsize, uint* read);
}
