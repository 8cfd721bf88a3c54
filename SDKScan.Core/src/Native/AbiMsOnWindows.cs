/*
 * Adapts the MS ABI for Windows, where callbacks and native calls are handled the same way for
 * every VtableInteraction value, so the type argument is ignored. Delegates are held by GCHandles
 * while native code uses their function pointers, and RemoveFunctionCallback frees those handles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Native
{
    public class AbiMsOnWindows : AbiMsBases
    {
        public AbiMsOnWindows() : base(Platform.Windows)
        {
            
        }

        public override KAV_version_t[] SupportedVersions => new[] { new KAV_version_t(2, 0, 8, 0) };

        public override List<(GCHandle?, IntPtr)> CreateFunctionCallbacks(Delegate[] funcs, VtableInteraction type)
        {
            List<(GCHandle?, IntPtr)> gcHandles = new();

            foreach (var f in funcs)
            {
                if (f == null)
                {
                    gcHandles.Add((null, IntPtr.Zero));
                    continue;
                }

                // The handle keeps f reachable while native code may call cb; entries with null
                // handles are skipped when released.
                var alloc = GCHandle.Alloc(f);
                var cb = Marshal.GetFunctionPointerForDelegate(f);
                gcHandles.Add((alloc, cb));
            }

            return gcHandles;
        }

        public override void RemoveFunctionCallback((GCHandle?, IntPtr) cb, VtableInteraction type)
        {
            var h = cb.Item1;
            if (h == null)
                return;

            h.Value.Free();
        }

        /// <summary>
        /// Rejects a zero pointer before building a delegate of type T and calling it with args
        /// through DynamicInvoke.
        /// </summary>
        public override object InvokeNative<T>(VtableInteraction type, IntPtr func, params object[] args)
        {
            if (func == IntPtr.Zero) throw new ArgumentNullException("func", "failed to convert null argument to delegate");

            var deleg = Marshal.GetDelegateForFunctionPointer<T>(func);
            return deleg.DynamicInvoke(args);
        }
    }
}
