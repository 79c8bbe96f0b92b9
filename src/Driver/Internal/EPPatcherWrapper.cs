using System;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    /// <summary>
    /// Holds a loaded patcher.dll and a per-printer context. Both are released on Dispose, by the
    /// finalizer, or when construction fails.
    /// </summary>
    internal class EPPatcherWrapper : DriverSettings
    {
        static string EP_PATCHER_DLL_LOCATION = "patcher.dll";

        // Members.
        private string printerName;

        private IntPtr patcherDllHandle;

        private IntPtr patcherContext;

        private bool isPatcherLibraryLoaded;

        internal EPPatcherWrapper(string printerName)
        {
            this.printerName = printerName;

            // Load patcher dll.
            isPatcherLibraryLoaded = true;
            // The flag starts true, so each &= keeps it only while every earlier step succeeded.
            // InitializePatcherLibrary reads the flag, so it must run after the load.
            isPatcherLibraryLoaded &= LoadPatcherLibrary();
            isPatcherLibraryLoaded &= InitializePatcherLibrary();
            if (!isPatcherLibraryLoaded)
            {
                // A partly initialized wrapper releases at once, then answers every query with
                // failure codes.
                ReleasePatcherLibrary();
            }
        }

        internal int GetDriverVersion(ref string version)
        {
            // -1 means the library is not loaded. Other values come from the native call.
            Int32 status = -1;
            if (isPatcherLibraryLoaded)
            {
                status = EpPatcher.GetDriverVersion(patcherContext, ref version);
            }

            return status;
        }

        internal override EP_RET_CODE GetCurrentValueForSetting(SETTING setting, byte[] value, ref Int32 bufferSize)
        {
            EP_RET_CODE status;
            
            if (isPatcherLibraryLoaded)
            {
                status = (EP_RET_CODE)EpPatcher.GetCurrentValueForSetting(patcherContext, (Int32)setting, value, ref bufferSize);
            }
            else
            {
                // Reported when construction could not load or initialize the library.
                status = EP_RET_CODE.APIFAILURE;
            }

            return status;
        }

        internal Boolean LoadPatcherLibrary()
        {
            bool retVal = false;

            // The explicit load holds a reference, so the DLL stays mapped until FreeLibrary in
            // ReleasePatcherLibrary.
            patcherDllHandle = NativeMethods.LoadLibrary(EP_PATCHER_DLL_LOCATION);
            if (patcherDllHandle != IntPtr.Zero)
            {
                retVal = true;
            }

            return retVal;
        }

        internal Boolean InitializePatcherLibrary()
        {
            bool retVal = false;
            // Returns false for an empty printer name without calling Init.
            if (isPatcherLibraryLoaded && !String.IsNullOrEmpty(printerName))
            {
                patcherContext = EpPatcher.Init(printerName);
                if (patcherContext != IntPtr.Zero)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        internal void ReleasePatcherLibrary()
        {
            // The context is cleaned up before the DLL is freed, because Cleanup lives in that
            // DLL.
            if (patcherContext != IntPtr.Zero)
                EpPatcher.Cleanup(patcherContext);

            if (patcherDllHandle != IntPtr.Zero)
                NativeMethods.FreeLibrary(patcherDllHandle);

            // Zeroing the handles makes a second release a no-op.
            patcherContext = IntPtr.Zero;
            patcherDllHandle = IntPtr.Zero;
            isPatcherLibraryLoaded = false;
            printerName = String.Empty;
        }


        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The context and the library are native, so the finalizer releases them too.
                ReleasePatcherLibrary();

                disposedValue = true;
            }
        }

        ~EPPatcherWrapper()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public override void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
