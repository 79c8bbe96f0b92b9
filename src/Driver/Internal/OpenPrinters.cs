/*
 * Keeps a name-to-printer map of open connections behind one lock, so lookups, inserts and
 * removals from several threads see a consistent map. Add keeps the first printer stored under a
 * name, Remove drops the entry without closing it, and Dispose closes every stored printer and
 * discards the map.
 */
using System;
using System.Collections.Generic;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    internal class OpenPrinters : IDisposable
    {
        private Dictionary<string, ZebraPrinter> openPrinters;

        private object mapAccessLock = new object();

        internal OpenPrinters()
        {
            openPrinters = new Dictionary<string, ZebraPrinter>();
        }

        internal void Add(string printerName, ZebraPrinter adapter)
        {
            lock (mapAccessLock)
            {
                // Add calls Get while already holding the lock; Monitor locks are re-entrant on
                // the same thread, so this does not deadlock. A null adapter or a name already
                // present leaves the map unchanged and raises no error.
                if (openPrinters != null && adapter != null && Get(printerName) == null)
                {
                    openPrinters.Add(printerName, adapter);
                }
            }
        }

        internal ZebraPrinter Get(string printerName)
        {
            lock (mapAccessLock)
            {
                ZebraPrinter printer = null;
                if (openPrinters != null && openPrinters.ContainsKey(printerName))
                {
                    printer = openPrinters[printerName];
                }
                return printer;
            }
        }

        internal void Remove(string printerName)
        {
            lock (mapAccessLock)
            {
                // Removing does not call Close, so callers close the printer first, as
                // ClosePrinter does.
                if (openPrinters != null && openPrinters.ContainsKey(printerName))
                {
                    openPrinters.Remove(printerName);
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (openPrinters != null)
                    {
                        foreach (KeyValuePair<string, ZebraPrinter> kvp in openPrinters)
                        {
                            kvp.Value.Close();
                        }
                        openPrinters.Clear();
                        // With the map set to null, every later Add and Remove does nothing and
                        // Get returns null.
                        openPrinters = null;
                    }
                }

                disposedValue = true;
            }
        }

        ~OpenPrinters()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
