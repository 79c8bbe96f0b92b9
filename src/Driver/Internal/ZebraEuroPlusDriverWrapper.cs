/*
 * Talks to a printer through the Windows spooler by passing named commands as GetPrinterData value
 * names on a printer handle, and treats a reply that begins with the failure prefix as an error.
 * Open only obtains the handle; the command channel is opened lazily by IsConnectionOpen on the
 * first read, write or file send. Close sends the close command only if that channel was opened,
 * then releases the handle. Every call that uses the handle runs under nlmLock, so commands from
 * different threads do not interleave.
 */
using System;
using System.Text;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    internal class ZebraEuroPlusDriverWrapper : ZebraPrinter
    {
        // Constants.
        private const int RETURN_ERROR_CODE_MAX_SIZE = 128;

        private const string OPEN_BIDI_CHANNEL_CMD = "NLMOpenDoc";

        private const string WRITE_BIDI_CHANNEL_CMD = "NLMPassThrough";

        private const string READ_BIDI_CHANNEL_CMD = "NLMReadData";

        private const string CLOSE_BIDI_CHANNEL_CMD = "NLMCloseDoc";

        private const string SEND_FILE_CHANNEL_CMD = "NLMPassFileThrough";

        private const string EP_ERROR_MESSAGE_PREFIX = "NLMFailed";

        private const int PRINTER_ALL_ACCESS = 0xF000C;

        // Instance members.
        private string printerName;

        private IntPtr openPrinterHandle = IntPtr.Zero;

        /// <summary>
        /// Becomes true once the open command succeeds and is reset only by Close.
        /// </summary>
        private bool isOpen;

        private object nlmLock = new object();

        internal ZebraEuroPlusDriverWrapper(string printerName)
        {
            this.printerName = printerName;
        }

        internal static bool IsEpErrorCode(string message)
        {
            // Compares at most the prefix length, so a reply shorter than the prefix counts as an
            // error when it matches the prefix's start, and an empty reply always counts as one
            // because a zero-length Compare returns 0. Example: "NLM" matches, "OK" does not.
            int lenToCompare = EP_ERROR_MESSAGE_PREFIX.Length;
            int len = (message.Length < lenToCompare) ? message.Length : lenToCompare;
            return (string.Compare(message, 0, EP_ERROR_MESSAGE_PREFIX, 0, len) == 0);
        }

        internal bool IsConnectionOpen()
        {
            lock (nlmLock)
            {
                // The open command is tried only while the channel is closed and a handle exists,
                // so after a failed attempt the next read, write or send tries again.
                if (!isOpen && openPrinterHandle != IntPtr.Zero)
                {
                    byte[] retBuff = new byte[RETURN_ERROR_CODE_MAX_SIZE];
                    UInt32 outType;
                    UInt32 cbNeeded;
                    if (NativeMethods.GetPrinterData(openPrinterHandle, OPEN_BIDI_CHANNEL_CMD, out outType, retBuff, retBuff.Length, out cbNeeded) == 0)
                    {
                        // cbNeeded is taken as the reply length; success needs a zero return from
                        // GetPrinterData and a reply that does not start with the failure prefix.
                        if (!IsEpErrorCode(Encoding.UTF8.GetString(retBuff, 0, (int)cbNeeded)))
                        {
                            isOpen = true;
                        }
                    }
                }
            }

            return isOpen;
        }

        internal override int ReadDataFromPrinter(ref byte[] data, int bytesToRead)
        {
            uint bytesRead = 0;

            if (IsConnectionOpen())
            {
                lock (nlmLock)
                {
                    UInt32 outType;
                    // The caller's array is the GetPrinterData output buffer and bytesRead is the
                    // reply length; a nonzero return or a reply starting with the failure prefix
                    // yields 0.
                    if (NativeMethods.GetPrinterData(openPrinterHandle, READ_BIDI_CHANNEL_CMD, out outType,
                                          data, bytesToRead, out bytesRead) != 0
                                          || IsEpErrorCode(Encoding.UTF8.GetString(data, 0, (int)bytesRead)))
                    {
                        bytesRead = 0;
                    }
                }
            }

            return (int)bytesRead;
        }

        internal override int WriteDataToPrinter(byte[] data, int bytesToWrite)
        {
            uint bytesWritten = 0;

            if (IsConnectionOpen())
            {
                // The command name and the caller's bytes form one value name, passed as bytes:
                // "NLMPassThrough" plus 5 bytes and the closing zero byte gives 20 bytes. A zero
                // byte in the data ends the name there.
                byte[] NLMCommNames = MergeCallerDataWithNlmCommand(data, bytesToWrite, WRITE_BIDI_CHANNEL_CMD);
                if (NLMCommNames != null)
                {
                    lock (nlmLock)
                    {
                        UInt32 outType;
                        // data has already been copied into the value name and here also serves as
                        // the output buffer, so the reply overwrites the caller's bytes;
                        // bytesWritten is the reply length that the prefix check decodes.
                        if (NativeMethods.GetPrinterData(openPrinterHandle, NLMCommNames,
                                              out outType, data, bytesToWrite, out bytesWritten) != 0
                                              || IsEpErrorCode(Encoding.UTF8.GetString(data, 0, (int)bytesWritten)))
                        {
                            bytesWritten = 0;
                        }
                    }
                }
                NLMCommNames = null;
            }

            return (int)bytesWritten;
        }

        internal override bool SendFileToPrinter(string fileName)
        {
            bool successful = false;

            if (IsConnectionOpen() && !String.IsNullOrEmpty(fileName))
            {
                // Example: file name "a.zpl" gives 5 UTF-8 bytes, so the merged value name holds
                // 18 command bytes, 5 name bytes and the closing zero, 24 bytes in all.
                byte[] fileNameBytes = Encoding.UTF8.GetBytes(fileName);
                byte[] NLMCommNames = MergeCallerDataWithNlmCommand(fileNameBytes, fileNameBytes.Length, SEND_FILE_CHANNEL_CMD);
                if (NLMCommNames != null)
                {
                    lock (nlmLock)
                    {
                        byte[] retVal = new byte[RETURN_ERROR_CODE_MAX_SIZE];
                        UInt32 outType;
                        UInt32 cbNeeded;
                        // Unlike WriteDataToPrinter, the merged bytes are decoded back into a
                        // string, trailing zero byte included, and the reply goes to a separate
                        // 128-byte buffer.
                        if (NativeMethods.GetPrinterData(openPrinterHandle, Encoding.UTF8.GetString(NLMCommNames),
                                              out outType, retVal, retVal.Length, out cbNeeded) == 0 
                                              && !IsEpErrorCode(Encoding.UTF8.GetString(retVal,0,(int)cbNeeded)))
                        {
                            successful = true;
                        }
                    }
                }
                NLMCommNames = null;
            }

            return successful;
        }

        internal override bool Open()
        {
            IntPtr printerHandle = IntPtr.Zero;
            NativeMethods.PRINTER_DEFAULTS printerDefaults = new NativeMethods.PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS};

            lock (nlmLock)
            {
                // On failure the field keeps its previous handle; on success it is overwritten,
                // and isOpen stays false until IsConnectionOpen opens the channel.
                bool success = NativeMethods.OpenPrinter(printerName, out printerHandle, ref printerDefaults);
                if (success)
                {
                    openPrinterHandle = printerHandle;
                }

                return success;
            }
        }

        internal override void Close()
        {
            lock (nlmLock)
            {
                if (openPrinterHandle != IntPtr.Zero)
                {
                    byte[] retBuff = new byte[RETURN_ERROR_CODE_MAX_SIZE];

                    // The close command is sent only for a channel that IsConnectionOpen opened,
                    // and its reply is ignored.
                    if (isOpen)
                    {
                        UInt32 outType;
                        UInt32 cbNeeded;
                        NativeMethods.GetPrinterData(openPrinterHandle, CLOSE_BIDI_CHANNEL_CMD, out outType, retBuff, retBuff.Length, out cbNeeded);
                    }
                    isOpen = false;

                    NativeMethods.ClosePrinter(openPrinterHandle);
                    openPrinterHandle = IntPtr.Zero;
                }
            }
        }

        internal override String GetPrinterLanguageType()
        {
            int PRINTER_TYPE_MAX_SIZE = 32;
            int bufferSize = PRINTER_TYPE_MAX_SIZE;
            String printerLang = "N/A";
            byte[] printerType = new byte[PRINTER_TYPE_MAX_SIZE];

            // Each call loads the patcher library and creates a context for this printer, and
            // using releases both afterwards. If loading fails the wrapper returns APIFAILURE and
            // the result stays N/A.
            using (EPPatcherWrapper patcher = new EPPatcherWrapper(printerName))
            {
                // The returned bufferSize must stay below 32; the whole buffer is decoded and
                // trailing zero bytes are trimmed before matching, and any unlisted code leaves
                // N/A.
                if (patcher.GetCurrentValueForSetting(DriverSettings.SETTING.PATCH_PRINTER_TYPE, printerType, ref bufferSize)
                    == DriverSettings.EP_RET_CODE.OK && bufferSize < PRINTER_TYPE_MAX_SIZE)
                {
                    switch (Encoding.UTF8.GetString(printerType).TrimEnd('\0'))
                    {
                        case "201":
                            printerLang = "ZPL";
                            break;

                        case "203":
                            printerLang = "EPL";
                            break;

                        case "231":
                            printerLang = "CPCL";
                            break;
                    }
                }
            }

            return printerLang;
        }

        private byte[] MergeCallerDataWithNlmCommand(byte[] data, int size, string command)
        {
            // command.Length counts characters. This equals the byte count only for ASCII commands
            // like the constants above. The last byte stays zero and ends the value name.
            int commandSize = command.Length;
            byte[] NLMCommNames = new byte[size + commandSize + 1];
            Array.Copy(Encoding.UTF8.GetBytes(command), NLMCommNames, commandSize);
            // size must not exceed data.Length, or Array.Copy throws.
            Array.Copy(data, 0, NLMCommNames, commandSize, size);

            return NLMCommNames;
        }
    }
}
