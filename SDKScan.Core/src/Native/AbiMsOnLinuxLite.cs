/*
 * Adapts the MS ABI for Linux, where only SDK-facing vtables are supported: Sdk callbacks get
 * GCHandles and function pointers, and Sdk native pointers are turned into typed delegates and
 * invoked dynamically. Any request for VtableInteraction.Bases, or any other value, throws
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Native
{
    public class AbiMsOnLinuxLite : AbiMsBases
    {
        public AbiMsOnLinuxLite() : base(Platform.Linux)
        {

        }

        public override KAV_version_t[] SupportedVersions => new[] { new KAV_version_t(2, 0, 8, 0) };

        public override List<(GCHandle?, IntPtr)> CreateFunctionCallbacks(Delegate[] funcs, VtableInteraction type)
        {
            switch(type)
            {
                case VtableInteraction.Sdk:
                    return CreateFunctionCallbacksSdk(funcs);
                case VtableInteraction.Bases:
                default:
                    throw new NotImplementedException("MS abi bases interface cannot be called on linux");
            }
        }

        /// <summary>
        /// Keeps one entry per input delegate, in order, so indices match funcs; null delegates
        /// become (null, IntPtr.Zero) placeholders. Each GCHandle keeps its delegate from being
        /// collected while native code holds cb, and is freed through RemoveFunctionCallback.
        /// </summary>
        private List<(GCHandle?, IntPtr)> CreateFunctionCallbacksSdk(Delegate[] funcs)
        {
            List<(GCHandle?, IntPtr)> gcHandles = new();

            foreach(var f in funcs)
            {
                if (f == null)
                {
                    gcHandles.Add((null, IntPtr.Zero));
                    continue;
                }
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
            else
                h.Value.Free();
        }

        /// <summary>
        /// T must be the delegate type matching the native signature; args go through
        /// DynamicInvoke, so a wrong count or type fails only at run time.
        /// </summary>
        public override object InvokeNative<T>(VtableInteraction type, IntPtr func, params object[] args)
        {
            switch (type)
            {
                case VtableInteraction.Sdk:
                {
                    if (func == IntPtr.Zero) throw new ArgumentNullException("func", "failed to convert null argument to delegate");

                    var deleg = Marshal.GetDelegateForFunctionPointer<T>(func);
                    return deleg.DynamicInvoke(args);
                }
                case VtableInteraction.Bases:
                default:
                {
                    throw new NotImplementedException("MS abi interface cannot be called on linux");
                }
            }
        }
    }
}
