/*
 * Connects a newly created engine session to this scanner. InitSession creates the session and
 * stores it in sdkSession. It then registers the scan callback, the logger and the temporary IO
 * table if one exists, and finally applies the preload configuration. Each step returns at the
 * first KLAV_ERR other than KAV_OK, so later steps run only when the earlier ones succeeded.
 */
using SDKScan.Core.Native;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core
{
    public partial class SdkScanner
    {
        /// <summary>
        /// Passes default as the second argument of the fuller overload; the same holds for the
        /// Action form below.
        /// </summary>
        protected T WithScanEntryLocked<T>(Func<T> cb) => WithScanEntryLocked(cb, default);

        protected void WithScanEntryLocked(Action cb) => WithScanEntryLocked(cb, default);

        /// <summary>Registers the native logger on the session; LogMessage filters by LogLevel.</summary>
        private unsafe void SetLogger(KAV_Session* session)
        {
            // A null session is skipped quietly, so no logger is registered and no error is
            // reported.
            if (session == null)
                return;
            Abi.KAV_SetLogger(session, CreateCallback(new LoggerFuncCallback(NativeLoggerCallback)).ToPointer(), null);
        }

        /// <summary>
        /// Creates the session and joins it to this scanner: scan callbacks, logger, temp IO and
        /// the preload configuration.
        /// </summary>
        private unsafe KLAV_ERR InitSession()
        {
            var err = CreateKavSession(out var session);
            if (err != KLAV_ERR.KAV_OK)
                return err;
            // The session is stored before any callback is set, so sdkSession stays set even if a
            // later step fails.
            sdkSession = session;

            err = Abi.KAV_SetCallbackHandler(sdkSession, CreateCallback(new ScanFuncCallback(ScanCallback)).ToPointer(), null);
            if (err != KLAV_ERR.KAV_OK)
                return err;

            SetLogger(sdkSession);

            // TempIoManager is read under GenericSync. When it is null, err keeps the KAV_OK from
            // the callback step, so the check below passes.
            lock (GenericSync)
            {
                if (TempIoManager != null)
                    err = Abi.KAV_SetTempIO(sdkSession, TempIoManager.Ops.ToPointer(), null);
            }
            if (err != KLAV_ERR.KAV_OK)
                return err;

            // Preloads with the INFO flag only when Info is set.
            return PreConfigure(Info ? PreloadFlags.INFO : PreloadFlags.NONE);
        }

        internal unsafe KLAV_ERR GetBaseInfo(kav_base_info_t* info) => Abi.KAV_GetBaseInfo(sdkSession, info);
    }
}
