/*
 * AbiSysvBases implements the Abi surface by forwarding each call unchanged to a static entry
 * point on SdkLibSysvBases, except KAV_GetKlavEngine, which goes to SdkLibDefault, and it passes
 * results and error codes back untranslated. AbiSysvOnLinux adds the Linux-specific parts: the
 * single supported version, and the conversion of managed delegates to native function pointers
 * and back. CreateFunctionCallbacks pins each delegate with a GCHandle, and RemoveFunctionCallback
 * frees that handle, so the two are meant to be called as a pair. KavIoOps_vtable declares Cdecl
 * delegate shapes for IO callbacks and hands them to InitVtable in a fixed order.
 */
using SDKScan.Core.SdkTypes;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SDKScan.Core.Native.SdkImport;

namespace SDKScan.Core.Native
{
    /// <summary>
    /// Base for ABI using SysV bindings.
    /// </summary>
    public abstract class AbiSysvBases : Abi
    {
        /// <summary>
        /// The calling convention is always SysV, and the subclass chooses the platform, so one
        /// base serves every SysV target.
        /// </summary>
        public AbiSysvBases(Platform p) : base(new CallAbi(p, TargetAbi.SysV)) { }

        /// <summary>
        /// Like the other overrides here, this adds no checks, and the version struct pointer goes
        /// straight to native code.
        /// </summary>
        public unsafe override KLAV_ERR KAV_GetVersion(KAV_version_t* version)
        {
            return SdkLibSysvBases.KAV_GetVersion(version);
        }

        public unsafe override KLAV_Context* KAV_GetKLAV_CONTEXT(kav_context* ctx)
        {
            return SdkLibSysvBases.KAV_GetKLAV_CONTEXT(ctx);
        }

        /// <summary>
        /// This one member is bound through SdkLibDefault rather than SdkLibSysvBases, so changing
        /// the SysV import class does not affect it.
        /// </summary>
        public unsafe override KLAV_Engine* KAV_GetKlavEngine(KAV_Session* session)
        {
            return SdkLibDefault.KAV_GetKlavEngine(session);
        }

        public unsafe override kav_context* KAV_GetContext(KAV_Session* session, KLAV_Context* klavCtx)
        {
            return SdkLibSysvBases.KAV_GetContext(session, klavCtx);
        }

        /// <summary>
        /// The returned pointer is handed back as is, with no copy made here, and psize is passed
        /// through so the callee can report the length of the data.
        /// </summary>
        public unsafe override byte* KAV_GetPropertyBin(KLAV_Properties* props, uint code, ulong* psize)
        {
            return SdkLibSysvBases.KAV_GetPropertyBin(props, code, psize);
        }

        /// <summary>
        /// The data is passed as a raw nint address with an explicit size, so the caller must
        /// supply an address that is already usable by native code.
        /// </summary>
        public unsafe override int KAV_SetPropertyBin(KLAV_Properties* props, uint code, nint b, ulong psize)
        {
            return SdkLibSysvBases.KAV_SetPropertyBin(props, code, b, psize);
        }

        public unsafe override long KAV_GetPropertyLong(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyLong(props, code);
        }

        public unsafe override int KAV_SetPropertyLong(KLAV_Properties* props, uint code, long value)
        {
            return SdkLibSysvBases.KAV_SetPropertyLong(props, code, value);
        }

        public unsafe override ulong KAV_GetPropertyTime(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyTime(props, code);
        }

        public unsafe override int KAV_SetPropertyTime(KLAV_Properties* props, uint code, ulong value)
        {
            return SdkLibSysvBases.KAV_SetPropertyTime(props, code, value);
        }

        public unsafe override ulong KAV_GetPropertyULong(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyULong(props, code);
        }

        public unsafe override int KAV_SetPropertyULong(KLAV_Properties* props, uint code, ulong value)
        {
            return SdkLibSysvBases.KAV_SetPropertyULong(props, code, value);
        }

        public unsafe override void* KAV_GetPropertyPtr(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyPtr(props, code);
        }

        public unsafe override sbyte* KAV_GetPropertyStr(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyStr(props, code);
        }

        /// <summary>
        /// The string is passed as an nint address, not as a managed string, so any marshalling
        /// happens before this call.
        /// </summary>
        public unsafe override int KAV_SetPropertyStr(KLAV_Properties* props, uint code, nint b)
        {
            return SdkLibSysvBases.KAV_SetPropertyStr(props, code, b);
        }

        public unsafe override int KAV_GetPropertyInt(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyInt(props, code);
        }

        public unsafe override uint KAV_GetPropertyUInt(KLAV_Properties* props, uint code)
        {
            return SdkLibSysvBases.KAV_GetPropertyUInt(props, code);
        }

        public unsafe override int KAV_SetPropertyInt(KLAV_Properties* props, uint code, int value)
        {
            return SdkLibSysvBases.KAV_SetPropertyInt(props, code, value);
        }

        /// <summary>
        /// Nothing here pins or copies the buffer; memory is passed as a raw pointer together with
        /// its byte count.
        /// </summary>
        public unsafe override KLAV_ERR KAV_PrepareMemoryScan(kav_context* ctx, void* memory, ulong size)
        {
            return SdkLibSysvBases.KAV_PrepareMemoryScan(ctx, memory, size);
        }


        /// <summary>
        /// fileName is a raw sbyte pointer, so the caller supplies an already encoded, terminated
        /// native string.
        /// </summary>
        public unsafe override KLAV_ERR KAV_PrepareFileScan(kav_context* ctx, sbyte* fileName)
        {
            return SdkLibSysvBases.KAV_PrepareFileScan(ctx, fileName);
        }


        /// <summary>
        /// The io and arg pointers are forwarded untouched; a KavIoOps_vtable built through this
        /// Abi is the managed form of such IO operations.
        /// </summary>
        public unsafe override KLAV_ERR KAV_PrepareIOScan(kav_context* ctx, void* io, void* arg)
        {
            return SdkLibSysvBases.KAV_PrepareIOScan(ctx, io, arg);
        }

        public unsafe override sbyte* KAV_GetObjectName(void* ctx)
        {
            return SdkLibSysvBases.KAV_GetObjectName(ctx);
        }


        public unsafe override int KAV_GetObjectSize(void* ctx, ulong* size)
        {
            return SdkLibSysvBases.KAV_GetObjectSize(ctx, size);
        }

        public unsafe override KLAV_ERR KAV_EnableInternalCallbacks(KAV_Session* session)
        {
            return SdkLibSysvBases.KAV_EnableInternalCallbacks(session);
        }

        public unsafe override KLAV_ERR KAV_SetDebugAPI(KAV_Session* eng, void* api)
        {
            return SdkLibSysvBases.KAV_SetDebugAPI(eng, api);
        }

        /// <summary>
        /// psession is an out pointer that receives the created session, and the returned KLAV_ERR
        /// is the only status reported.
        /// </summary>
        public unsafe override KLAV_ERR KAV_CreateSession(void* mem_ops, void* mem_ops_user_arg, KAV_Session** psession)
        {
            return SdkLibSysvBases.KAV_CreateSession(mem_ops, mem_ops_user_arg, psession);
        }

        public unsafe override KLAV_ERR KAV_DestroySession(KAV_Session* session)
        {
            return SdkLibSysvBases.KAV_DestroySession(session);
        }

        public unsafe override KLAV_ERR KAV_LoadBase(KAV_Session* session, KAV_load_params* parms)
        {
            return SdkLibSysvBases.KAV_LoadBase(session, parms);
        }

        public unsafe override KLAV_ERR KAV_SetEngineInterface(KAV_Session* session, uint ifc_id, void* ifc)
        {
            return SdkLibSysvBases.KAV_SetEngineInterface(session, ifc_id, ifc);
        }

        public unsafe override KLAV_ERR KAV_SetCallbackHandler(KAV_Session* session, void* pfn, void* callback_user_arg)
        {
            return SdkLibSysvBases.KAV_SetCallbackHandler(session, pfn, callback_user_arg);
        }

        /// <summary>
        /// Unlike the other callback setters, the user argument here is typed nint instead of
        /// void*, but it is still passed through unchanged.
        /// </summary>
        public unsafe override KLAV_ERR KAV_SetEnginePreLoadCallback(KAV_Session* session, void* pfn, nint callback_user_arg)
        {
            return SdkLibSysvBases.KAV_SetEnginePreLoadCallback(session, pfn, callback_user_arg);
        }

        public unsafe override KLAV_ERR KAV_SetTempIO(KAV_Session* session, void* ops, void* arg)
        {
            return SdkLibSysvBases.KAV_SetTempIO(session, ops, arg);
        }

        public unsafe override KLAV_ERR KAV_SetLogger(KAV_Session* session, void* pfn, void* logger_user_arg)
        {
            return SdkLibSysvBases.KAV_SetLogger(session, pfn, logger_user_arg);
        }

        public unsafe override kav_context* KAV_GetTopContext(kav_context* context)
        {
            return SdkLibSysvBases.KAV_GetTopContext(context);
        }

        public unsafe override void* KAV_GetContextData(kav_context* context)
        {
            return SdkLibSysvBases.KAV_GetContextData(context);
        }

        /// <summary>
        /// pctx receives the new context, so its slot must be writable memory supplied by the
        /// caller.
        /// </summary>
        public unsafe override KLAV_ERR KAV_CreateContext(KAV_Session* session, void* mem_ops_user_arg, kav_context** pctx)
        {
            return SdkLibSysvBases.KAV_CreateContext(session, mem_ops_user_arg, pctx);
        }

        public unsafe override KLAV_ERR KAV_DestroyContext(kav_context* ctx)
        {
            return SdkLibSysvBases.KAV_DestroyContext(ctx);
        }

        public unsafe override KLAV_ERR KAV_SetObjectName(kav_context* ctx, sbyte* fileName)
        {
            return SdkLibSysvBases.KAV_SetObjectName(ctx, fileName);
        }

        public unsafe override KLAV_ERR KAV_ProcessContext(kav_context* ctx, kav_scan_settings_t* settings)
        {
            return SdkLibSysvBases.KAV_ProcessContext(ctx, settings);
        }

        public unsafe override KLAV_ERR KAV_ProcessContextWithAction(kav_context* ctx, kav_scan_settings_t* settings, sbyte* action)
        {
            return SdkLibSysvBases.KAV_ProcessContextWithAction(ctx, settings, action);
        }

        public unsafe override KLAV_ERR KAV_SetContextData(kav_context* context, void* usr_data)
        {
            return SdkLibSysvBases.KAV_SetContextData(context, usr_data);
        }

        public unsafe override KLAV_Properties* KAV_GetIoProperties(kav_context* context)
        {
            return SdkLibSysvBases.KAV_GetIoProperties(context);
        }

        public unsafe override KLAV_ERR KAV_GetBaseInfo(KAV_Session* session, kav_base_info_t* pinfo)
        {
            return SdkLibSysvBases.KAV_GetBaseInfo(session, pinfo);
        }

        /// <summary>
        /// The read pointer receives the number of bytes actually read, which may be smaller than
        /// bufsize.
        /// </summary>
        public unsafe override KLAV_ERR KAV_ReadObjectData(kav_context* ctx, long pos, void* buf, uint bufsize, uint* read)
        {
            return SdkLibSysvBases.KAV_ReadObjectData(ctx, pos, buf, bufsize, read);
        }
    }

    /// <summary>
    /// ABI for Linux using SysV bindings
    /// </summary>
    public class AbiSysvOnLinux : AbiSysvBases
    {

        /// <summary>
        /// This fixes the platform to Linux, and the SysV convention comes from the base
        /// constructor.
        /// </summary>
        public AbiSysvOnLinux() : base(Platform.Linux) { }

        /// <summary>
        /// A new one-element array is built on each read of this property, so callers can change it
        /// without affecting later reads.
        /// </summary>
        public override KAV_version_t[] SupportedVersions => new KAV_version_t[1] { new KAV_version_t(2,0,8,0)};

        /// <summary>
        /// The result has one entry per input delegate, in the same order, so a caller can match
        /// entries to funcs by index. For example, funcs [a, null, b] becomes [(ha, pa), (null,
        /// Zero), (hb, pb)]. The type argument is not used in this implementation.
        /// </summary>
        public override List<(GCHandle?, IntPtr)> CreateFunctionCallbacks(Delegate[] funcs, VtableInteraction type)
        {
            List<(GCHandle?, IntPtr)> res = new List<(GCHandle?, IntPtr)>();
            foreach (Delegate d in funcs)
            {
                // A null slot still adds a placeholder instead of being skipped, which keeps the
                // indices aligned with funcs.
                if (d == null)
                {
                    res.Add((null, IntPtr.Zero));
                    continue;
                }
                // A normal GCHandle keeps the delegate reachable, and the native stub returned by
                // GetFunctionPointerForDelegate is only usable while the delegate is alive. The
                // handle must therefore live as long as native code may call the pointer.
                GCHandle ptr = GCHandle.Alloc(d);
                IntPtr callback = Marshal.GetFunctionPointerForDelegate(d);

                res.Add((ptr, callback));
            }
            return res;
        }

        /// <summary>
        /// Only the GCHandle part of the tuple is used; the function pointer itself needs no
        /// release here.
        /// </summary>
        public override void RemoveFunctionCallback((GCHandle?, IntPtr) cb, VtableInteraction type)
        {
            (GCHandle? ptr, _) = cb;
            // Placeholder entries made for null delegates carry no handle, so there is nothing to
            // free for them.
            if(ptr == null)
                return;
            ((GCHandle)ptr).Free();
        }

        /// <summary>
        /// The native pointer is wrapped as a delegate of type T and invoked through reflection
        /// with args. Argument count and types must therefore match T exactly, or DynamicInvoke
        /// throws.
        /// </summary>
        public override object InvokeNative<T>(VtableInteraction type, IntPtr func, params object[] args)
        {
            // A zero pointer is rejected before GetDelegateForFunctionPointer is reached.
            if(func == IntPtr.Zero)
                throw new ArgumentNullException(nameof(func), "failed to convert null argument to delegate");
            // T must be a delegate type whose signature and calling convention match the native
            // function, such as the Cdecl delegates declared below.
            T del = Marshal.GetDelegateForFunctionPointer<T>(func);
            // A void-returning T gives null from DynamicInvoke, and the fallback for object is
            // also null, so callers receive null in that case.
            return del.DynamicInvoke(args) ?? default!;
        }
    }

    /// <summary>
    /// IO operation Vtable binding.
    /// </summary>
    public class KavIoOps_vtable : KlavVtable
    {

        /// <summary>
        /// Seeks to offs, offset from origin pos.
        /// The new position, measured in bytes from the 
        /// beginning of the file, is obtained by adding 
        /// offs bytes to the position specified by origin.
        /// </summary>
        /// <param name="io_user_arg"></param>
        /// <param name="offs">Number of bytes to transfer from origin.</param>
        /// <param name="mode">Origin position for the seek.</param>
        /// <param name="pnewoffs">The new position, measured in bytes from the beginning of the file.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_seek(void* io_user_arg, long offs, uint mode, long* pnewoffs);

        /// <summary>
        /// Reads data from file.
        /// </summary>
        /// <param name="io_user_arg">IO user object</param>
        /// <param name="buf">Buffer to read data into.</param>
        /// <param name="size">Requested data size.</param>
        /// <param name="pread">Actual number of bytes read into the buffer.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_read(void* io_user_arg, void* buf, uint size, uint* pread);

        /// <summary>
        /// Write data from buffer to file.
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        /// <param name="buf">Buffer with data to write.</param>
        /// <param name="size">Buffer size.</param>
        /// <param name="pwritten">Actual number of bytes written.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_write(void* io_user_arg, void* buf, uint size, uint* pwritten);

        /// <summary>
        /// Get file size.
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        /// <param name="psize">File size.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_getsize(void* io_user_arg, long* psize);

        /// <summary>
        /// Set new size.
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        /// <param name="newsize">New file size.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_setsize(void* io_user_arg, long newsize);

        /// <summary>
        /// Flush buffered data.
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_flush(void* io_user_arg);

        /// <summary>
        /// Reopen file with new access mode.
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        /// <param name="mode">New file access mode (KAV_IO_OPEN_MODE_*).</param>
        /// <returns>KLAV_OK or error code.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_reopen(void* io_user_arg, int mode/*KAV_IO_OPEN_MODE_**/);

        /// <summary>
        /// Delete the IO user object 
        /// </summary>
        /// <param name="io_user_arg">IO user object.</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate KLAV_ERR pfn_delete(void* io_user_arg);

        /// <summary>
        /// Every IO callback is passed as a delegate of its own declared type, and abi and type are
        /// handed to the base for building the native table.
        /// </summary>
        public KavIoOps_vtable(
            Abi abi,
            VtableInteraction type,
            pfn_seek seek,
            pfn_read read,
            pfn_write write,
            pfn_getsize getsize,
            pfn_setsize setsize,
            pfn_flush flush,
            pfn_reopen reopen,
            pfn_delete delete) : base(abi, type) {

            // Each delegate is paired with its declared type, and the tuples go to InitVtable in
            // the order seek, read, write, getsize, setsize, flush, reopen, delete. Reordering
            // them changes the order in which the base receives them.
            base.InitVtable(
                (typeof(pfn_seek), seek),
                (typeof(pfn_read), read),
                (typeof(pfn_write), write),
                (typeof(pfn_getsize), getsize),
                (typeof(pfn_setsize), setsize),
                (typeof(pfn_flush), flush),
                (typeof(pfn_reopen), reopen),
                (typeof(pfn_delete), delete)
            );
        }
    }
}
