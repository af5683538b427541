/*
 * Declares the P/Invoke entry points and blittable-order structs for the native "ECLib" library.
 * BL_Connect returns a connection id through a ref argument, and every other call that takes
 * conn_id expects that value. Each import returns an ErrorCode whose value 0 means success. The
 * structs use sequential layout, so their field order and types must match what the native side
 * reads and writes.
 */
using System;
using System.Runtime.InteropServices;

namespace ECLibSharpExample
{
    /// <summary>
    /// Wrapper of the instrument's native library, loaded as "ECLib" (libECLib.so under Mono).
    /// </summary>
    public static class ECLib
    {
        /// <summary>
        /// The runtime loader resolves this bare name per platform, adding the platform's prefix
        /// and extension.
        /// </summary>
        private const string Lib = "ECLib";

        /// <summary>
        /// Every import returns this type. Success is 0 and the listed failures are negative, so a
        /// caller can test for ERR_NOERROR alone.
        /// </summary>
        public enum ErrorCode
        {
            ERR_NOERROR = 0,
            ERR_NOTCONNECTED = -1,
            ERR_INVALIDPARAMETERS = -2,
            ERR_CHANNELNOTPLUGGED = -3,
            ERR_CONNECTIONFAILED = -4,
            ERR_FIRMWARENOTLOADED = -5,
            ERR_ECCFILENOTEXISTS = -6,
            ERR_CHANNELRUNNING = -7,
        }

        public enum DeviceType
        {
            KBIO_DEV_VMP3 = 0,
            KBIO_DEV_VMP4 = 1,
            KBIO_DEV_NIKITA = 2,
        }

        public enum ChannelState
        {
            KBIO_STATE_STOP = 0,
            KBIO_STATE_RUN = 1,
        }

        public enum TechniqueIdentifier
        {
            KBIO_TECHID_NONE = 0,
            KBIO_TECHID_OCV = 1,
            KBIO_TECHID_CA = 2,
            KBIO_TECHID_CP = 3,
            KBIO_TECHID_PEIS = 4,
        }

        /// <summary>
        /// BL_Connect fills this by reference. The fields are read back in declaration order, so
        /// reordering them would shift the values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfo
        {
            public DeviceType DeviceCode;
            public int FirmwareVersion;
            public int NumberOfChannels;
            public int SerialNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ChannelInfo
        {
            public int Channel;
            public int BoardVersion;
            public int FirmwareVersion;
            /// <summary>
            /// Enum fields have an int underlying type, so each one occupies four bytes in the
            /// marshalled struct.
            /// </summary>
            public ChannelState State;
            public TechniqueIdentifier TechniqueID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CurrentValues
        {
            public ChannelState State;
            public float ElapsedTime;
            public float Ewe;
            public float Ece;
            public float I;
            public float TimeBase;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DataInfos
        {
            public int NbRows;
            public int NbCols;
            public TechniqueIdentifier TechniqueID;
            public double StartTime;
        }

        /// <summary>
        /// ParamStr is marshalled as an inline 64-byte ANSI buffer. A longer string is cut to 63
        /// characters so that the terminating null still fits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct EccParam
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ParamStr;
            public int ParamType;
            public int ParamVal;
            public int ParamIndex;
        }

        /// <summary>
        /// Describes an array of EccParam by its count and an unmanaged pointer. The memory behind
        /// pparams must stay allocated for as long as BL_LoadTechnique may read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EccParams
        {
            public int len;
            public IntPtr pparams;
        }

        /// <summary>
        /// Returns true only for value 1, KBIO_DEV_VMP4.
        /// </summary>
        public static bool is_vmp4(DeviceType type)
        {
            return type == DeviceType.KBIO_DEV_VMP4;
        }

        /// <summary>
        /// The default DllImport marshalling passes address as ANSI. Because timeout is a byte, it
        /// is limited to the range 0 to 255.
        /// </summary>
        [DllImport(Lib)] public static extern ErrorCode BL_Connect(string address, byte timeout, ref int conn_id, ref DeviceInfo infos);
        [DllImport(Lib)] public static extern ErrorCode BL_Disconnect(int conn_id);
        /// <summary>
        /// The native side writes into the caller's channels array. Because size is a byte, it
        /// cannot describe a buffer longer than 255.
        /// </summary>
        [DllImport(Lib)] public static extern ErrorCode BL_GetChannelsPlugged(int conn_id, byte[] channels, byte size);
        /// <summary>
        /// channels and results are read as parallel arrays of the given length.
        /// </summary>
        [DllImport(Lib)] public static extern ErrorCode BL_LoadFirmware(int conn_id, byte[] channels, int[] results, byte length, bool show_gauge, bool force_reload, string bin_file, string xlx_file);
        [DllImport(Lib)] public static extern ErrorCode BL_GetChannelInfos(int conn_id, byte channel, ref ChannelInfo infos);
        [DllImport(Lib)] public static extern ErrorCode BL_GetCurrentValues(int conn_id, byte channel, ref CurrentValues values);
        [DllImport(Lib)] public static extern ErrorCode BL_GetData(int conn_id, byte channel, int[] buffer, ref DataInfos infos, ref CurrentValues values);
        /// <summary>
        /// size is passed in and written back by reference.
        /// </summary>
        [DllImport(Lib)] public static extern ErrorCode BL_GetMessage(int conn_id, byte channel, byte[] message, ref int size);
        [DllImport(Lib)] public static extern ErrorCode BL_ConvertNumericIntoSingle(int numeric, ref float value);
        /// <summary>
        /// param must point to caller-allocated memory sized for one EccParam, which the call
        /// writes into.
        /// </summary>
        [DllImport(Lib)] public static extern ErrorCode BL_DefineSglParameter(string label, float value, int index, IntPtr param);
        [DllImport(Lib)] public static extern ErrorCode BL_DefineBoolParameter(string label, bool value, int index, IntPtr param);
        [DllImport(Lib)] public static extern ErrorCode BL_DefineIntParameter(string label, int value, int index, IntPtr param);
        [DllImport(Lib)] public static extern ErrorCode BL_LoadTechnique(int conn_id, byte channel, string file, EccParams parameters, bool first, bool last, bool display);
        [DllImport(Lib)] public static extern ErrorCode BL_StartChannel(int conn_id, byte channel);
        [DllImport(Lib)] public static extern ErrorCode BL_StopChannel(int conn_id, byte channel);
    }
}
