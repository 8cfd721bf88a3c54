/*
 * Binds the abstract Abi surface for the MS target ABI to native library calls: every override
 * here hands its arguments unchanged to the matching member of SdkImport.SdkLibDefault and returns
 * that member's result as is. No marshalling, pointer checks or error translation happen in this
 * layer, so pointers, sizes and KLAV_ERR codes mean whatever the native side defines. The class
 * stays abstract because creating callbacks, releasing them and invoking native functions are left
 * to platform subclasses, which also pick the Platform passed to the constructor.
 */
using System;

using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Native
{
    public abstract class AbiMsBases : Abi
    {
        /// <summary>
        /// Builds the base Abi's settings from the caller's platform and a fixed TargetAbi.Ms, so
        /// every subclass shares the MS ABI and differs only in Platform, for example
        /// Platform.Windows or Platform.Linux.
        /// </summary>
        public AbiMsBases(Platform p) : base(new(p, TargetAbi.Ms))
        {
            
        }

        /// <summary>
        /// The version record is written through the caller-supplied pointer; the return value
        /// carries only the KLAV_ERR status.
        /// </summary>
        public override unsafe KLAV_ERR KAV_GetVersion(KAV_version_t* version)
        {
            return SdkImport.SdkLibDefault.KAV_GetVersion(version);
        }

        /// <summary>
        /// Together with KAV_GetKlavEngine and KAV_GetContext, this moves between the SDK's
        /// kav_context and KAV_Session handles and the lower KLAV_Context and KLAV_Engine handles;
        /// going back to a kav_context needs both the session and the KLAV_Context.
        /// </summary>
        public override unsafe KLAV_Context* KAV_GetKLAV_CONTEXT(kav_context* ctx)
        {
            return SdkImport.SdkLibDefault.KAV_GetKLAV_CONTEXT(ctx);
        }

        public override unsafe KLAV_Engine* KAV_GetKlavEngine(KAV_Session* session)
        {
            return SdkImport.SdkLibDefault.KAV_GetKlavEngine(session);
        }

        public override unsafe kav_context* KAV_GetContext(KAV_Session* session, KLAV_Context* klavCtx)
        {
            return SdkImport.SdkLibDefault.KAV_GetContext(session, klavCtx);
        }

        /// <summary>
        /// Returns a raw SByte* into native memory rather than a managed string, so callers convert
        /// it themselves; the property is chosen by the numeric code.
        /// </summary>
        public override unsafe SByte* KAV_GetPropertyStr(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyStr(props, code);
        }

        /// <summary>
        /// The property setters report through an Int32 status rather than KLAV_ERR, and the string
        /// and binary payloads arrive as an IntPtr the caller has already prepared.
        /// </summary>
        public override unsafe Int32 KAV_SetPropertyStr(KLAV_Properties* props, uint code, IntPtr b)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyStr(props, code, b);
        }

        /// <summary>
        /// The returned Byte* has no length of its own; the byte count comes back through psize, so
        /// callers must read both.
        /// </summary>
        public override unsafe Byte* KAV_GetPropertyBin(KLAV_Properties* props, uint code, ulong* psize)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyBin(props, code, psize);
        }

        public override unsafe Int32 KAV_SetPropertyBin(KLAV_Properties* props, uint code, IntPtr b, ulong psize)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyBin(props, code, b, psize);
        }

        public override unsafe int KAV_GetPropertyInt(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyInt(props, code);
        }

        public override unsafe uint KAV_GetPropertyUInt(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyUInt(props, code);
        }

        public override unsafe Int32 KAV_SetPropertyInt(KLAV_Properties* props, uint code, Int32 value)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyInt(props, code, value);
        }

        /// <summary>
        /// Each of the three Prepare calls takes the context first and then a source: a pointer
        /// with its byte size here, a native char file name, or an I/O pointer with its own
        /// argument.
        /// </summary>
        public override unsafe KLAV_ERR KAV_PrepareMemoryScan(kav_context* ctx, void* memory, ulong size)
        {
            return SdkImport.SdkLibDefault.KAV_PrepareMemoryScan(ctx, memory, size);
        }

        public override unsafe KLAV_ERR KAV_PrepareFileScan(kav_context* ctx, sbyte* fileName)
        {
            return SdkImport.SdkLibDefault.KAV_PrepareFileScan(ctx, fileName);
        }

        public override unsafe KLAV_ERR KAV_PrepareIOScan(kav_context* ctx, void* io, void* arg)
        {
            return SdkImport.SdkLibDefault.KAV_PrepareIOScan(ctx, io, arg);
        }

        public override unsafe Int32 KAV_SetPropertyLong(KLAV_Properties* props, uint code, Int64 value)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyLong(props, code, value);
        }

        public override unsafe Int64 KAV_GetPropertyLong(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyLong(props, code);
        }

        public override unsafe Int32 KAV_SetPropertyTime(KLAV_Properties* props, uint code, UInt64 value)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyTime(props, code, value);
        }

        public override unsafe UInt64 KAV_GetPropertyTime(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyTime(props, code);
        }

        public override unsafe Int32 KAV_SetPropertyULong(KLAV_Properties* props, uint code, UInt64 value)
        {
            return SdkImport.SdkLibDefault.KAV_SetPropertyULong(props, code, value);
        }

        public override unsafe UInt64 KAV_GetPropertyULong(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyULong(props, code);
        }

        public override unsafe void* KAV_GetPropertyPtr(KLAV_Properties* props, uint code)
        {
            return SdkImport.SdkLibDefault.KAV_GetPropertyPtr(props, code);
        }

        /// <summary>
        /// Unlike most calls here, this takes an untyped ctx pointer; the size that follows comes
        /// back through the ulong pointer, with an int status as the result.
        /// </summary>
        public override unsafe SByte* KAV_GetObjectName(void* ctx)
        {
            return SdkImport.SdkLibDefault.KAV_GetObjectName(ctx);
        }

        public override unsafe int KAV_GetObjectSize(void* ctx, ulong* size)
        {
            return SdkImport.SdkLibDefault.KAV_GetObjectSize(ctx, size);
        }

        public override unsafe KLAV_ERR KAV_EnableInternalCallbacks(KAV_Session* session)
        {
            return SdkImport.SdkLibDefault.KAV_EnableInternalCallbacks(session);
        }

        public override unsafe KLAV_ERR KAV_SetDebugAPI(KAV_Session* eng, void* api)
        {
            return SdkImport.SdkLibDefault.KAV_SetDebugAPI(eng, api);
        }

        /// <summary>
        /// The new session comes back through psession, not through the return value, which is only
        /// the status; mem_ops and its user argument reach native code untouched, and the
        /// counterpart call is KAV_DestroySession.
        /// </summary>
        public override unsafe KLAV_ERR KAV_CreateSession(void* mem_ops, void* mem_ops_user_arg, KAV_Session** psession)
        {
            return SdkImport.SdkLibDefault.KAV_CreateSession(mem_ops, mem_ops_user_arg, psession);
        }

        public override unsafe KLAV_ERR KAV_DestroySession(KAV_Session* session)
        {
            return SdkImport.SdkLibDefault.KAV_DestroySession(session);
        }

        public override unsafe KLAV_ERR KAV_LoadBase(KAV_Session* session, KAV_load_params* parms)
        {
            return SdkImport.SdkLibDefault.KAV_LoadBase(session, parms);
        }

        public override unsafe KLAV_ERR KAV_SetEngineInterface(KAV_Session* session, uint ifc_id, void* ifc)
        {
            return SdkImport.SdkLibDefault.KAV_SetEngineInterface(session, ifc_id, ifc);
        }

        /// <summary>
        /// Callback, pre-load callback and logger registrations take raw function pointers; these
        /// can come from a subclass's CreateFunctionCallbacks, whose GCHandle keeps the delegate
        /// reachable while native code holds the pointer. The pre-load call alone takes its user
        /// argument as IntPtr.
        /// </summary>
        public override unsafe KLAV_ERR KAV_SetCallbackHandler(KAV_Session* session, void* pfn, void* callback_user_arg)
        {
            return SdkImport.SdkLibDefault.KAV_SetCallbackHandler(session, pfn, callback_user_arg);
        }

        public override unsafe KLAV_ERR KAV_SetEnginePreLoadCallback(KAV_Session* session, void* pfn, IntPtr callback_user_arg)
        {
            return SdkImport.SdkLibDefault.KAV_SetEnginePreLoadCallback(session, pfn, callback_user_arg);
        }

        public override unsafe KLAV_ERR KAV_SetTempIO(KAV_Session* session, void* ops, void* arg)
        {
            return SdkImport.SdkLibDefault.KAV_SetTempIO(session, ops, arg);
        }

        public override unsafe KLAV_ERR KAV_SetLogger(KAV_Session* session, void* pfn, void* logger_user_arg)
        {
            return SdkImport.SdkLibDefault.KAV_SetLogger(session, pfn, logger_user_arg);
        }

        public override unsafe kav_context* KAV_GetTopContext(kav_context* context)
        {
            return SdkImport.SdkLibDefault.KAV_GetTopContext(context);
        }

        public override unsafe void* KAV_GetContextData(kav_context* context)
        {
            return SdkImport.SdkLibDefault.KAV_GetContextData(context);
        }

        /// <summary>
        /// Creates a scan context inside session and returns it through pctx; the counterpart call
        /// is KAV_DestroyContext.
        /// </summary>
        public override unsafe KLAV_ERR KAV_CreateContext(KAV_Session* session, void* mem_ops_user_arg, kav_context** pctx)
        {
            return SdkImport.SdkLibDefault.KAV_CreateContext(session, mem_ops_user_arg, pctx);
        }

        public override unsafe KLAV_ERR KAV_DestroyContext(kav_context* ctx)
        {
            return SdkImport.SdkLibDefault.KAV_DestroyContext(ctx);
        }

        public override unsafe KLAV_ERR KAV_SetObjectName(kav_context* ctx, sbyte* fileName)
        {
            return SdkImport.SdkLibDefault.KAV_SetObjectName(ctx, fileName);
        }

        public override unsafe KLAV_ERR KAV_ProcessContext(kav_context* ctx, kav_scan_settings_t* settings)
        {
            return SdkImport.SdkLibDefault.KAV_ProcessContext(ctx, settings);
        }

        /// <summary>
        /// Same call as KAV_ProcessContext with an extra native char action string.
        /// </summary>
        public override unsafe KLAV_ERR KAV_ProcessContextWithAction(kav_context* ctx, kav_scan_settings_t* settings, sbyte* action)
        {
            return SdkImport.SdkLibDefault.KAV_ProcessContextWithAction(ctx, settings, action);
        }

        public override unsafe KLAV_ERR KAV_SetContextData(kav_context* context, void* usr_data)
        {
            return SdkImport.SdkLibDefault.KAV_SetContextData(context, usr_data);
        }

        public override unsafe KLAV_Properties* KAV_GetIoProperties(kav_context* context)
        {
            return SdkImport.SdkLibDefault.KAV_GetIoProperties(context);
        }

        public override unsafe KLAV_ERR KAV_GetBaseInfo(KAV_Session* session, kav_base_info_t* pinfo)
        {
            return SdkImport.SdkLibDefault.KAV_GetBaseInfo(session, pinfo);
        }

        /// <summary>
        /// Reads into buf, which must hold at least bufsize bytes, starting at pos, and reports the
        /// number of bytes read through read.
        /// </summary>
        public override unsafe KLAV_ERR KAV_ReadObjectData(kav_context* ctx, long pos, void* buf, uint bufsize, uint* read)
        {
            return SdkImport.SdkLibDefault.KAV_ReadObjectData(ctx, pos, buf, bufsize, read);
        }
    }
}
