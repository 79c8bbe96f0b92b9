/*
 * Defines the abstract contract for reading one printer driver setting into a caller buffer,
 * together with the result codes and setting ids that cross the native boundary as plain Int32
 * values. Implementations are IDisposable because they hold native resources.
 */
using System;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    internal abstract class DriverSettings : IDisposable
    {
        internal enum EP_RET_CODE
        {
            OK = 0,
            UNKNOWN = 1,
            GETDM = 2,
            INVALIDDM = 3,
            OUTOFMEMORY = 4,
            APIFAILURE = 5,
            BUFFERTOOSMALL = 6,
            WRONGDATA = 7,
            NULLPOINTER = 8,
            DRIVERERROR = 9,
            UNSUPPORTEDVALUE = 10,
        };

        /// <summary>
        /// Each number is cast straight to the native setting id, so renumbering a member changes
        /// which setting is read.
        /// </summary>
        internal enum SETTING
        {
            PATCH_LABEL_HEIGHT = 1,
            PATCH_LABEL_WIDTH = 2,
            PATCH_MEDIA_TYPE = 3,
            PATCH_SPEED = 4,
            PATCH_PRINT_MODE = 5,
            PATCH_ORIENTATION = 6,
            PATCH_MEDIA_HANDLING = 7,
            PATCH_DARKNESS = 8,
            PATCH_TEAR_OFF = 11,
            PATCH_BACKFEED = 12,
            PATCH_TOF_BACKUP = 13,
            PATCH_MEDIA_ACTION = 15,
            PATCH_MIRROR_IMAGE = 16,
            PATCH_LABEL_SHIFT = 17,
            PATCH_PRINTER_TYPE = 24,
            PATCH_DPI = 25,
            PATCH_SPEEDUNIT = 26,
            PATCH_GAP_LEN = 27,
            PATCH_GAP_OFFSET = 28
        };

        abstract internal EP_RET_CODE GetCurrentValueForSetting(SETTING setting, byte[] value, ref Int32 bufferSize);

        public abstract void Dispose();
    }
}
