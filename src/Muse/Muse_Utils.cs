using System;
using System.Collections.Generic;
using System.Text;

namespace _talravo.Muse
{
    /// <summary>
    /// Decoding of Muse samples and settings, and the 20-byte command frames of the BLE link:
    /// destination 0x00, length (the bytes after it: command and payload), command with bit 0x80
    /// set for a read, payload.
    /// </summary>
    public static class Muse_Utils
    {
        /// <summary>
        /// Sample fields, with the bits of Muse_HW.Acquisition_Type.
        /// </summary>
        public enum DataType : uint
        {
            DATA_TYPE_GYR = (uint)Muse_HW.Acquisition_Type.GYRO,
            DATA_TYPE_AXL = (uint)Muse_HW.Acquisition_Type.AXL,
            DATA_TYPE_MAG = (uint)Muse_HW.Acquisition_Type.MAGN,
            DATA_TYPE_HDR = (uint)Muse_HW.Acquisition_Type.HDR_AXL,
            DATA_TYPE_QUA = (uint)Muse_HW.Acquisition_Type.QUAT,
            DATA_TYPE_SCS = (uint)Muse_HW.Acquisition_Type.EPOCH,
            DATA_TYPE_TH = (uint)Muse_HW.Acquisition_Type.TH,
            DATA_TYPE_TP = (uint)Muse_HW.Acquisition_Type.TP,
            DATA_TYPE_RANGE = (uint)Muse_HW.Acquisition_Type.RANGE,
            DATA_TYPE_ENC = (uint)Muse_HW.Acquisition_Type.ENC
        }

        /// <summary>
        /// BLE command codes; a read request or reply sets bit 0x80 on top of them.
        /// </summary>
        public enum Muse_CommandList : byte
        {
            CMD_GET_STATE = 0x02,
            CMD_GET_BATTERY_LEVEL = 0x07,
            CMD_GET_BATTERY_VOLTAGE = 0x08,
            CMD_GET_DATE_TIME = 0x0B,
            CMD_GET_FW_VERSION = 0x0C,
            CMD_GET_FW = 0x0D,
            CMD_GET_DEVICE_NAME_CHAR = 0x0E,
            CMD_GET_DEVICE_ID = 0x0F,
            CMD_GET_ACQ_6DOF_FS = 0x10,
            CMD_GET_LOG_STATUS = 0x11,
            CMD_SET_USER_CFG = 0x12,
            CMD_SET_TH_THRESHOLDS = 0x13,
            CMD_GET_CAL_PARA = 0x14,
            CMD_MEMORY_STATUS = 0x20,
            CMD_MEMORY_WRITE_FILE = 0x21,
            CMD_MEMORY_FILE_CONTROL = 0x22,
            CMD_DFU_CONTROL = 0x30
        }

        /// <summary>
        /// Device timestamps count milliseconds from this POSIX time in seconds.
        /// </summary>
        private const ulong REFERENCE_EPOCH = 1580000000;

        /// <summary>
        /// Every field of a sample takes 6 bytes, in this order.
        /// </summary>
        private static readonly DataType[] FIELD_ORDER =
        {
            DataType.DATA_TYPE_GYR, DataType.DATA_TYPE_AXL, DataType.DATA_TYPE_MAG, DataType.DATA_TYPE_HDR,
            DataType.DATA_TYPE_QUA, DataType.DATA_TYPE_SCS, DataType.DATA_TYPE_TH, DataType.DATA_TYPE_TP,
            DataType.DATA_TYPE_RANGE, DataType.DATA_TYPE_ENC
        };

        private static readonly string[] FIELD_NAMES = { "GYR", "AXL", "MAG", "HDR", "QUA", "TIMESTAMP", "TH", "TP", "RANGE", "ENC" };

        // Base resolutions (code 0); each step of a full-scale code doubles them.
        private const float GYR_BASE_RESOLUTION = 8.75f / 1000f; // dps
        private const float AXL_BASE_RESOLUTION = 0.122f;        // mg
        private const float MAG_BASE_RESOLUTION = 0.14615609f;   // mG
        private const float HDR_BASE_RESOLUTION = 49.0f;         // mg

        public static int GetPacketDimension(uint mode)
        {
            int dimension = 0;
            foreach (DataType field in FIELD_ORDER)
                if ((mode & (uint)field) > 0)
                    dimension += 6;
            return dimension;
        }

        /// <summary>
        /// The code holds two bits a sensor: gyroscope in bits 0-1, accelerometer 2-3,
        /// magnetometer 4-5, HDR accelerometer 6-7.
        /// </summary>
        public static Muse_HW.FullScales ExtractMEMSResolutions(uint code)
        {
            int gyr = (int)(code & 0x3), axl = (int)((code >> 2) & 0x3), mag = (int)((code >> 4) & 0x3), hdr = (int)((code >> 6) & 0x3);
            Muse_HW.FullScales fs;
            fs.current_gyr_resolution = GYR_BASE_RESOLUTION * (1 << gyr);
            fs.current_axl_resolution = AXL_BASE_RESOLUTION * (1 << axl);
            fs.current_mag_resolution = MAG_BASE_RESOLUTION * (1 << mag);
            fs.current_hdr_resolution = HDR_BASE_RESOLUTION * (1 << hdr);
            fs.gyr_fsStr = (250 << gyr) + " dps";
            fs.axl_fsStr = (4 << axl) + " g";
            fs.mag_fsStr = (4 << mag) + " G";
            fs.hdr_fsStr = (100 << hdr) + " g";
            return fs;
        }

        /// <summary>
        /// The fields of a mode by name, such as "GYR + AXL".
        /// </summary>
        public static string ExtractMode(uint mode)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < FIELD_ORDER.Length; i++)
                if ((mode & (uint)FIELD_ORDER[i]) > 0)
                    names.Add(FIELD_NAMES[i]);
            return string.Join(" + ", names);
        }

        /// <summary>
        /// The frequency code counts steps of 25 Hz.
        /// </summary>
        public static string ExtractFrequency(int code)
        {
            return (code * 25) + " Hz";
        }

        public static string GetDeviceStateString(byte state)
        {
            switch ((Muse_HW.SystemState)state)
            {
                case Muse_HW.SystemState.Sleep: return "Sleep";
                case Muse_HW.SystemState.STATE_IDLE: return "Idle";
                case Muse_HW.SystemState.Configuration: return "Configuration";
                case Muse_HW.SystemState.STATE_STREAMING: return "Streaming";
                default: return "Unknown";
            }
        }

        #region Sample decoding

        /// <summary>
        /// Decodes one sample whose fields follow each other from the start of raw, scaled as a
        /// downloaded file is: HDR counts are divided by 16, the quaternion's w is rebuilt from
        /// i, j and k, and encoder deltas are added onto the last sample of log.
        /// </summary>
        public static Muse_Data retrieveData(uint mode, byte[] raw, ulong timestamp, float axlResolution, float gyrResolution, float magResolution, float hdrResolution, List<Muse_Data> log)
        {
            Muse_Data data = new Muse_Data() { Timestamp = timestamp };
            int offset = 0;
            if ((mode & (uint)DataType.DATA_TYPE_GYR) > 0)
            {
                data.Gyro = ReadVector(raw, offset, gyrResolution);
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_AXL) > 0)
            {
                data.Axl = ReadVector(raw, offset, axlResolution);
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_MAG) > 0)
            {
                data.Magn = ReadVector(raw, offset, magResolution);
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_HDR) > 0)
            {
                data.HDR_Axl = ReadVector(raw, offset, hdrResolution, 16);
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_QUA) > 0)
            {
                float[] q = ReadVector(raw, offset, 1, 32767);
                Array.Copy(q, 0, data.Quaternion, 1, 3);
                data.Quaternion[0] = (float)Math.Sqrt(Math.Max(0, 1 - (q[0] * q[0] + q[1] * q[1] + q[2] * q[2])));
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_SCS) > 0)
            {
                data.Timestamp = DataTypeTimestamp(raw, offset).Timestamp;
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_TH) > 0)
            {
                data.TH = DataTypeTempHum(raw, offset).TH;
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_TP) > 0)
            {
                data.TP = DataTypeTempPress(raw, offset).TP;
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_RANGE) > 0)
            {
                data.Range = new int[] { BitConverter.ToUInt16(raw, offset), BitConverter.ToUInt16(raw, offset + 2), BitConverter.ToUInt16(raw, offset + 4) };
                offset += 6;
            }
            if ((mode & (uint)DataType.DATA_TYPE_ENC) > 0)
                data.ENC = ReadEncoder(raw, offset, log);
            return data;
        }

        public static Muse_Data DataTypeAXL(byte[] raw, int offset, float axlResolution)
        {
            return new Muse_Data() { Axl = ReadVector(raw, offset, axlResolution) };
        }

        /// <summary>
        /// A 6-byte millisecond count from the reference epoch.
        /// </summary>
        public static Muse_Data DataTypeTimestamp(byte[] raw, int offset)
        {
            byte[] value = new byte[8];
            Array.Copy(raw, offset, value, 0, 6);
            return new Muse_Data() { Timestamp = BitConverter.ToUInt64(value, 0) + REFERENCE_EPOCH * 1000 };
        }

        /// <summary>
        /// Temperature in °C and relative humidity in %.
        /// </summary>
        public static Muse_Data DataTypeTempHum(byte[] raw, int offset)
        {
            float temperature = BitConverter.ToUInt16(raw, offset) * 0.00267f - 45;
            float humidity = BitConverter.ToUInt16(raw, offset + 2) * 0.001907f - 6;
            return new Muse_Data() { TH = new float[] { temperature, humidity } };
        }

        /// <summary>
        /// Temperature in °C (signed hundredths in bytes 3-4) and pressure (24 bits in bytes 0-2,
        /// in 1/4096).
        /// </summary>
        public static Muse_Data DataTypeTempPress(byte[] raw, int offset)
        {
            float temperature = BitConverter.ToInt16(raw, offset + 3) / 100.0f;
            float pressure = (raw[offset] | (raw[offset + 1] << 8) | (raw[offset + 2] << 16)) / 4096.0f;
            return new Muse_Data() { TP = new float[] { temperature, pressure } };
        }

        /// <summary>
        /// Encoder deltas added onto the last sample of log; the sample is then added to log, so
        /// the totals run on.
        /// </summary>
        public static Muse_Data DataTypeEncoder(byte[] raw, int offset, List<Muse_Data> log)
        {
            Muse_Data data = new Muse_Data() { ENC = ReadEncoder(raw, offset, log) };
            log.Add(data);
            return data;
        }

        private static float[] ReadVector(byte[] raw, int offset, float resolution, float divisor = 1)
        {
            float[] vector = new float[3];
            for (int i = 0; i < 3; i++)
                vector[i] = BitConverter.ToInt16(raw, offset + i * 2) * resolution / divisor;
            return vector;
        }

        private static int[] ReadEncoder(byte[] raw, int offset, List<Muse_Data> log)
        {
            int[] previous = log.Count > 0 ? log[log.Count - 1].ENC : null;
            int[] totals = new int[3];
            for (int i = 0; i < 3; i++)
                totals[i] = BitConverter.ToInt16(raw, offset + i * 2) + (previous != null ? previous[i] : 0);
            return totals;
        }

        #endregion

        #region Command frames

        private static byte[] Frame(Muse_CommandList command, bool read, params byte[] payload)
        {
            byte[] frame = new byte[20];
            frame[0] = 0x00;
            frame[1] = (byte)(1 + payload.Length);
            frame[2] = (byte)((byte)command | (read ? 0x80 : 0x00));
            Array.Copy(payload, 0, frame, 3, payload.Length);
            return frame;
        }

        /// <summary>
        /// A read request with no payload.
        /// </summary>
        public static byte[] Cmd_Get(Muse_CommandList command)
        {
            return Frame(command, true);
        }

        /// <summary>
        /// parameters follow the state: for streaming, the mode in 3 bytes and the frequency code.
        /// </summary>
        public static byte[] Cmd_SetState(Muse_HW.SystemState state, byte[] parameters)
        {
            byte[] payload = new byte[1 + (parameters == null ? 0 : parameters.Length)];
            payload[0] = (byte)state;
            if (parameters != null)
                Array.Copy(parameters, 0, payload, 1, parameters.Length);
            return Frame(Muse_CommandList.CMD_GET_STATE, false, payload);
        }

        public static byte[] Cmd_MemoryFileInfo(int fileIndex)
        {
            return Frame(Muse_CommandList.CMD_MEMORY_WRITE_FILE, true, BitConverter.GetBytes((ushort)fileIndex));
        }

        /// <summary>
        /// Index -1 (0xFFFF) names the file already being downloaded.
        /// </summary>
        public static byte[] Cmd_MemoryFileDownload(int fileIndex, byte control)
        {
            byte[] index = BitConverter.GetBytes((ushort)fileIndex);
            return Frame(Muse_CommandList.CMD_MEMORY_FILE_CONTROL, false, index[0], index[1], control);
        }

        /// <summary>
        /// Bulk erase of the whole memory.
        /// </summary>
        public static byte[] Cmd_EraseMemory()
        {
            return Frame(Muse_CommandList.CMD_MEMORY_STATUS, false, 0x01);
        }

        public static byte[] Cmd_GetCalibrationMatrix(byte type, byte column)
        {
            return Frame(Muse_CommandList.CMD_GET_CAL_PARA, true, type, column);
        }

        /// <summary>
        /// Sends one column of a 3 × 4 matrix stored column by column.
        /// </summary>
        public static byte[] Cmd_SetCalibrationMatrix(byte type, byte column, float[] matrix)
        {
            byte[] payload = new byte[14];
            payload[0] = type;
            payload[1] = column;
            for (int i = 0; i < 3; i++)
                Array.Copy(BitConverter.GetBytes(matrix[column * 3 + i]), 0, payload, 2 + i * 4, 4);
            return Frame(Muse_CommandList.CMD_GET_CAL_PARA, false, payload);
        }

        /// <summary>
        /// At most 16 ASCII characters.
        /// </summary>
        public static byte[] Cmd_SetBleName(string name)
        {
            byte[] text = Encoding.ASCII.GetBytes(name);
            Array.Resize(ref text, Math.Min(text.Length, 16));
            return Frame(Muse_CommandList.CMD_GET_DEVICE_NAME_CHAR, false, text);
        }

        /// <summary>
        /// Each argument is a full-scale step from 0 to 3, packed as ExtractMEMSResolutions reads
        /// them.
        /// </summary>
        public static byte[] Cmd_SetFullScales(int gyr, int axl, int mag, int hdr)
        {
            byte code = (byte)((gyr & 0x3) | ((axl & 0x3) << 2) | ((mag & 0x3) << 4) | ((hdr & 0x3) << 6));
            return Frame(Muse_CommandList.CMD_GET_ACQ_6DOF_FS, false, code, 0x00, 0x00);
        }

        public static byte[] Cmd_SetLogMode(uint mode, byte frequency)
        {
            return Frame(Muse_CommandList.CMD_GET_LOG_STATUS, false, (byte)mode, (byte)(mode >> 8), (byte)(mode >> 16), frequency);
        }

        /// <summary>
        /// Bit 0 standby, bit 1 circular memory.
        /// </summary>
        public static byte[] Cmd_SetUserConfiguration(bool standby, bool circular)
        {
            return Frame(Muse_CommandList.CMD_SET_USER_CFG, false, (byte)((standby ? 0x01 : 0) | (circular ? 0x02 : 0)), 0x00);
        }

        public static byte[] Cmd_SetThresholds(float threshold1, float threshold2)
        {
            byte[] payload = new byte[8];
            Array.Copy(BitConverter.GetBytes(threshold1), 0, payload, 0, 4);
            Array.Copy(BitConverter.GetBytes(threshold2), 0, payload, 4, 4);
            return Frame(Muse_CommandList.CMD_SET_TH_THRESHOLDS, false, payload);
        }

        /// <summary>
        /// Announces an image of length bytes; the device answers when it is ready for it.
        /// </summary>
        public static byte[] Cmd_StartFirmwareUpdate(int length)
        {
            return Frame(Muse_CommandList.CMD_DFU_CONTROL, false, BitConverter.GetBytes(length));
        }

        #endregion
    }
}
