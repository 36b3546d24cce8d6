namespace _talravo.Muse
{
    /// <summary>
    /// Hardware definitions of the Muse node as the USB connection uses them.
    /// </summary>
    public class Muse_HW
    {
        /// <summary>
        /// USB command codes; a read request sets bit 0x80, so every code stays below it.
        /// </summary>
        public enum Command : byte
        {
            Host_Ack = 0x01,
            Jump = 0x02,
            Get_State = 0x03,
            Get_Battery_Charge = 0x04,
            Get_Battery_Voltage = 0x05,
            Get_Fw_Version = 0x06,
            Set_Time = 0x07,
            Get_Time = 0x08,
            Get_ID = 0x09,
            Get_Memory_Status = 0x20,
            Get_File_Info = 0x21,
            Download_File = 0x22,
            Delete_File = 0x23,
            Upload_Firmware = 0x30
        }

        /// <summary>
        /// Log mode bits, one a field of a recorded sample.
        /// </summary>
        public enum Acquisition_Type : uint
        {
            GYRO = 0x1,
            AXL = 0x2,
            MAGN = 0x4,
            HDR_AXL = 0x8,
            QUAT = 0x10,
            EPOCH = 0x20,
            TH = 0x40,
            TP = 0x80,
            RANGE = 0x100,
            ENC = 0x10000
        }

        public enum StartupTarget : byte
        {
            APP = 0x00,
            BOOTLOADER = 0x01
        }

        public enum SystemState : byte
        {
            Sleep = 0x01,
            STATE_IDLE = 0x02,
            Configuration = 0x03,
            STATE_STREAMING = 0x08
        }

        /// <summary>
        /// Resolution of each sensor at its current full scale (unit per raw count) and the full
        /// scale as text.
        /// </summary>
        public struct FullScales
        {
            public float current_gyr_resolution;
            public float current_axl_resolution;
            public float current_mag_resolution;
            public float current_hdr_resolution;
            public string gyr_fsStr;
            public string axl_fsStr;
            public string mag_fsStr;
            public string hdr_fsStr;
        }
    }
}
