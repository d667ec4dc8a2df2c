/*
 * Defines the command bytes and byte-exact packet layouts that both links agree on, and the static
 * state filled as packets arrive. Each struct is sequential with Pack = 1, so it has no padding
 * and its fields sit at the packet's byte offsets; fixed arrays take their length from SizeConst.
 * MainWindow decodes CI_RecordData packets into RecordData. The firmware writer and the HID
 * receiver meet over CI_UpdataMC through mUsbCommunication.
 */
using System.Runtime.InteropServices;

namespace VellaRenShark
{
    /// <summary>
    /// Shared state of the whole program: the command bytes of the USB and telemetry links, the
    /// packet layouts that ParameterLogic and P_Map marshal whole, and the one USB link.
    /// </summary>
    public static class SGlobalVariable
    {
        // 调参工具版本, in tenths: 20 is shown as "2.0"
        public const byte ToolsVersion = 20;

        // USB HID 命令字
        public const byte CI_SimplePram1 = 0x10;
        public const byte CI_RecordData = 0x11;
        public const byte CI_CalibrationRc = 0x12;
        public const byte CI_Calibrate1 = 0x13;
        public const byte CI_UpdateOsd = 0x14;
        /// <summary>
        /// HidUsbCommunication stores the data of each packet with this command in UpdateRecData,
        /// and Firmware compares it with the block it sent.
        /// </summary>
        public const byte CI_UpdataMC = 0x15;

        // 数传命令字; packet type 1 is the flight state
        public const byte CI_NavData = 0x20;
        public const byte NavCmd_NavData = 1;
        public const byte NavCmd_RTH = 2;
        public const byte NavCmd_TakeOff = 3;
        public const byte NavCmd_Land = 4;
        public const byte NavCmd_SinglePoint = 5;

        /// <summary>
        /// The single link every caller sends through; its ComIsComplete is raised on the reading
        /// thread.
        /// </summary>
        public static HidUsbCommunication mUsbCommunication = new HidUsbCommunication();

        public static tRecordData RecordData;
        public static tFlyStateData FlyStateData;
        public static uint[] SysEEPRom = new uint[64];

        /// <summary>
        /// 53 bytes: 2 + 32 for the mix map + 13 single bytes + 5 for the mode map + 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tParVar
        {
            public byte MotorBias;
            public byte FrameNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public sbyte[] MotorMixMap;
            public byte Gain_Gyro_pitch;
            public byte Gain_Gyro_roll;
            public byte Gain_Gyro_yaw;
            public byte Gain_Attitude;
            public byte Gain_Altitude;
            public byte Gain_Position;
            public byte AlarmVoltage;
            public byte LandVoltage;
            public byte Limit_Height;
            public byte Limit_Distance;
            public byte RTH_Height;
            public byte JoystickScale;
            public byte MaxFlySpeed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public byte[] ModeCtrMap;
            public byte RTH_LowVoltage;
        }

        /// <summary>
        /// 88 bytes in all: the 53-byte tParVar, then 35 more bytes up to BatteryVoltage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tSimpleFcParameter
        {
            public tParVar ParVar;
            public byte State2;
            public byte Ver_hw;
            public byte Ver_mid;
            public byte Ver_fw;
            public ushort BuildTime;
            public float FlyTime;   // 秒
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] ProductName;
            public uint DevId;
            public byte OsdVer;
            public byte OsdUpdatePre;
            public byte WorkMode;
            public ushort BatteryVoltage;

            /// <summary>
            /// This constructor runs only for new tSimpleFcParameter(); default values and array
            /// elements keep null arrays. It sizes the arrays to their SizeConst lengths.
            /// </summary>
            public tSimpleFcParameter()
            {
                ParVar.MotorMixMap = new sbyte[32];
                ParVar.ModeCtrMap = new byte[5];
                ProductName = new byte[16];
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tRecordData
        {
            /// <summary>
            /// 82 bytes: 17 shorts (34) and 12 floats (48).
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] RcInput;
            public float fGyroX, fGyroY, fGyroZ;
            public float fAccX, fAccY, fAccZ;
            public float fMagX, fMagY, fMagZ;
            public float fAttX, fAttY, fAttZ;
        }

        /// <summary>
        /// 12 bytes: three bytes, two 4-byte ints, one byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tNavData
        {
            public byte Id;
            public byte Altitude;
            public byte Speed;
            public int Lat;
            public int Lng;
            public byte HoveTime;
        }

        /// <summary>
        /// Decoded from the whole received buffer, so it starts with the command and length bytes
        /// that UsartComm.CheckComm puts in front of the payload.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tFlyStateData
        {
            /// <summary>
            /// 42 bytes with the two leading bytes, so NavId is byte 0 of the payload and the
            /// payload is 40 bytes.
            /// </summary>
            public byte PackCmd;
            public byte PackLen;
            public byte NavId;
            public byte fState;
            public byte fState2;
            public short dd1;
            public short dd2;
            public short VSpeed;
            public short FlySpeed;
            public short Alttiude;
            public ushort Volatge;
            public byte SatelliteNum;
            public int Lat;
            public int Lon;
            public int hLat;
            public int hLng;
            public ushort HomeDest;
            public short ATTYaw;
            public short ATTPicth;
            public short ATTRoll;
        }
    }
}
