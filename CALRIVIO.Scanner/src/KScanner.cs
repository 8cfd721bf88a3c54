/*
 * Wraps the SdkScanner base with a cached I/O manager that supplies its temporary I/O, and sets
 * the product type and version. Static helpers build base parameters, with an ABI detected from
 * the manifest and optional kdl file, and install a native import resolver that loads the SDK
 * shared libraries from a given directory. That resolver is refused if SDK binaries are also
 * deployed under the entry assembly's directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Reflection.PortableExecutable;
using System.Collections.Generic;
using SDKScan.Core;
using SDKScan.Core.Native;
using CachedIO;

namespace CALRIVIO.Scanner
{
    public class KScanner : SdkScanner
    {
        private bool Disposed = false;
        public readonly CachedIOManager Cio;

        public static BaseParams InitializeArgs(string basesDir, string mftName, string kdlName)
        {
            var mft = Path.Combine(basesDir, mftName);
            // A null kdlName leaves kdl null, and that null is passed on to DetectAbi.
            var kdl = (kdlName != null) ? Path.Combine(basesDir, kdlName) : null;
            var abi = BaseParams.SelectAbi(BaseParams.DetectAbi(kdl, mft));
            return new BaseParams(mft, kdl, null, false, true, abi);
        }

        static IntPtr KavSdkImportResolverLinux(Assembly refAsm, string sdkDir, string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning IntPtr.Zero leaves every other assembly and library to the runtime's
            // default search.
            if (assembly != refAsm)
                return IntPtr.Zero;

            if (libraryName != "kavsdk" && libraryName != "kavsdk_sysv") return IntPtr.Zero;

            // For example, "kavsdk_sysv" with sdkDir "/opt/sdk" loads
            // "/opt/sdk/libkavsdk_sysv.so".
            var path = Path.Combine(sdkDir, $"lib{libraryName}.so");
            return NativeLibrary.Load(path);
        }

        public static void CheckNoLibs()
        {
            // Prefix and extension checks are case-sensitive.
            var sdkFileCount = EnumerateFilesRecursive(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
                .Select(x => Path.GetFileName(x))
                .Where(x => x.StartsWith("kavsdk") || x.StartsWith("libkavsdk"))
                .Where(x => (x.EndsWith(".dll") || x.EndsWith(".so")))
                .Count();

            if (sdkFileCount > 0)
            {
                throw new FileLoadException("Found deployed kavsdk, this is unacceptable");
            }
        }

        public static void RegisterSdkResolver(string sdkPath)
        {
            if (String.IsNullOrEmpty(sdkPath)) return;
            CheckNoLibs();
            var refAsm = typeof(SdkScanner).Assembly;
            // SetDllImportResolver throws if this assembly already has a resolver, so registration
            // works once per process.
            NativeLibrary.SetDllImportResolver(refAsm, (l, a, s) => KavSdkImportResolverLinux(refAsm, sdkPath, l, a, s));
        }

        public KScanner(BaseParams args, int cioMemLimit, string product, string version) : base(args)
        {
            this.Cio = new CachedIOManager(cioMemLimit);
            // Cio must exist before this call, since the factory reads it.
            this.SetTempIo(() => this.Cio.CreateTempIo());
            this.SetProductType(product);
            this.SetProductVersion(version);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The flag stops a repeated Dispose from disposing Cio twice, though base disposal
            // runs each time.
            if (!this.Disposed)
            {
                Cio.Dispose();
                Disposed = true;
            }
        }

        internal static IEnumerable<string> EnumerateFilesRecursive(string dir) => Directory.EnumerateFiles(dir).Concat(Directory.EnumerateDirectories(dir).SelectMany(subdir => EnumerateFilesRecursive(subdir)));

    }
}
