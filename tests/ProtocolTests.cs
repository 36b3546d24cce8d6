/*
 * Checks Muse_Utils against hand-built byte arrays and expected frames. It covers packet sizes
 * from mode bits, a full-scale code taken through both the frame builder and the decoder, and the
 * names of modes, frequencies and states. It also covers the decoding and scaling of every sample
 * field, encoder totals that run on through a log, and the byte layout of each command frame. Raw
 * input is written with Put in BitConverter's byte order, which is the order the decoders read.
 * Each test builds its own arrays and log, so no test depends on another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _talravo.Muse;
using Xunit;

namespace MuseV3Viewer.Tests
{
    /// <summary>
    /// The protocol library's rules that the USB and BLE jobs rest on.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Mirrors REFERENCE_EPOCH in milliseconds, the offset DataTypeTimestamp adds to a device
        /// count.
        /// </summary>
        private const ulong REFERENCE_MS = 1580000000UL * 1000;

        [Fact]
        public void PacketDimensionIsSixBytesForEachFieldOfTheMode()
        {
            // 0x3 sets GYR and AXL, two fields of 6 bytes.
            Assert.Equal(12, Muse_Utils.GetPacketDimension(0x3));
            // ENC, EPOCH and GYR make three fields; bits far apart still count once each.
            Assert.Equal(18, Muse_Utils.GetPacketDimension(0x10000 | 0x20 | 0x1));
            // 0x1FF sets the nine fields from GYR to RANGE, and ENC makes ten, so 60 bytes.
            Assert.Equal(60, Muse_Utils.GetPacketDimension(0x1FF | 0x10000));
            // 0x200 matches no field bit, so the size is 0.
            Assert.Equal(0, Muse_Utils.GetPacketDimension(0x200));
        }

        [Fact]
        public void FullScaleCodeSetByTheWindowReadsBackAsResolutionsAndText()
        {
            // The code is 3 | 2<<2 | 1<<4 | 0<<6 = 0x1B. The length byte is 4 because the command
            // and three payload bytes follow it, and no read bit is set.
            byte[] frame = Muse_Utils.Cmd_SetFullScales(3, 2, 1, 0);
            Assert.Equal(new byte[] { 0x00, 0x04, 0x10, 0x1B, 0x00, 0x00 }, frame.Take(6));

            // The reply carries the code in three bytes; only the low byte holds the four sensors.
            Muse_HW.FullScales fs = Muse_Utils.ExtractMEMSResolutions(0xAB0000u | frame[3]);
            // Gyroscope step 3 multiplies the base resolution by 8, and 250 << 3 gives "2000 dps".
            // The extra 0xAB0000 bits are ignored.
            Assert.Equal(8.75f / 1000f * 8, fs.current_gyr_resolution);
            Assert.Equal(0.122f * 4, fs.current_axl_resolution);
            Assert.Equal(0.14615609f * 2, fs.current_mag_resolution);
            // HDR step 0 keeps the base resolution and "100 g".
            Assert.Equal(49.0f, fs.current_hdr_resolution);
            Assert.Equal(new[] { "2000 dps", "16 g", "8 G", "100 g" }, new[] { fs.gyr_fsStr, fs.axl_fsStr, fs.mag_fsStr, fs.hdr_fsStr });
        }

        [Fact]
        public void ModeFrequencyAndStateAreNamed()
        {
            // 0x10023 is ENC, EPOCH, AXL and GYR, named in FIELD_ORDER order whatever the bit
            // values.
            Assert.Equal("GYR + AXL + TIMESTAMP + ENC", Muse_Utils.ExtractMode(0x10023));
            // No bits gives an empty join, not null.
            Assert.Equal("", Muse_Utils.ExtractMode(0));
            // Frequency code 4 is 4 × 25 Hz.
            Assert.Equal("100 Hz", Muse_Utils.ExtractFrequency(4));
            Assert.Equal("Configuration", Muse_Utils.GetDeviceStateString((byte)Muse_HW.SystemState.Configuration));
            Assert.Equal("Streaming", Muse_Utils.GetDeviceStateString((byte)Muse_HW.SystemState.STATE_STREAMING));
            // 0x7E is no SystemState, so it falls to the default case.
            Assert.Equal("Unknown", Muse_Utils.GetDeviceStateString(0x7E));
        }

        [Fact]
        public void CommandCodesAreDistinctAndLeaveTheReadBitFree()
        {
            // Enum.GetValues<T> needs .NET 5 or later.
            byte[] codes = Enum.GetValues<Muse_Utils.Muse_CommandList>().Select(c => (byte)c).ToArray();
            // There are 17 members and no two share a code, so a reply byte maps to one command.
            Assert.Equal(17, codes.Distinct().Count());
            // Every code is below 0x80, so ORing in the read bit cannot turn it into another code.
            Assert.All(codes, c => Assert.True(c < 0x80));
        }

        /// <summary>
        /// Writes 16-bit words at offset, two bytes each, in the byte order BitConverter uses to
        /// read them back.
        /// </summary>
        private static void Put(byte[] raw, int offset, params short[] words)
        {
            for (int i = 0; i < words.Length; i++)
                BitConverter.GetBytes(words[i]).CopyTo(raw, offset + i * 2);
        }

        [Fact]
        public void StreamSampleIsDecodedFieldByFieldAsTheFileDecodeScalesIt()
        {
            // 60 bytes holds the ten-field mode used below, with each field at its FIELD_ORDER
            // offset.
            byte[] raw = new byte[60];
            Put(raw, 0, 1000, -1000, 10);           // gyroscope
            Put(raw, 6, -500, 0, 500);              // accelerometer
            Put(raw, 12, 300, 0, 0);                // magnetometer
            // The HDR value is scaled by 49 / 16: 1600 gives 4900 and -16 gives -49.
            Put(raw, 18, 1600, 0, -16);             // HDR accelerometer
            // 16384 / 32767 is about 0.5; w is then rebuilt from i alone, since j and k are 0.
            Put(raw, 24, 16384, 0, 0);              // quaternion i, j, k
            // Only the low 6 bytes of the count are stored, as DataTypeTimestamp reads them.
            Array.Copy(BitConverter.GetBytes(123456789UL), 0, raw, 30, 6); // device timestamp
            Put(raw, 36, 25000, 30000);             // temperature, humidity (unsigned)
            // The pressure bytes form 0x3F4000 = 4145152, and 4145152 / 4096 = 1012. The
            // temperature word 2150 at offset 45 is 21.5 °C.
            raw[42] = 0x00; raw[43] = 0x40; raw[44] = 0x3F; Put(raw, 45, 2150); // pressure, temperature
            Put(raw, 48, 7, 8, 9);                  // range
            // The deltas 5, -3 and 0 are added to the log's last totals of 100 each, giving 105,
            // 97 and 100.
            Put(raw, 54, 5, -3, 0);                 // encoder deltas
            List<Muse_Data> log = new List<Muse_Data> { new Muse_Data() { ENC = new[] { 100, 100, 100 } } };

            // The resolutions are passed in the order axl, gyr, mag, hdr. The frame time 42 is
            // overwritten because EPOCH is set.
            Muse_Data d = Muse_Utils.retrieveData(0x1FF | 0x10000, raw, 42, 0.122f, 0.07f, 0.15f, 49.0f, log);

            Assert.Equal(new[] { 1000 * 0.07f, -1000 * 0.07f, 10 * 0.07f }, d.Gyro);
            Assert.Equal(new[] { -500 * 0.122f, 0f, 500 * 0.122f }, d.Axl);
            Assert.Equal(new[] { 300 * 0.15f, 0f, 0f }, d.Magn);
            Assert.Equal(new[] { 4900f, 0f, -49f }, d.HDR_Axl);
            Assert.Equal(16384 / 32767f, d.Quaternion[1]);
            // With j and k zero, w = sqrt(1 - i²).
            Assert.Equal((float)Math.Sqrt(1 - d.Quaternion[1] * d.Quaternion[1]), d.Quaternion[0]);
            Assert.Equal(123456789UL + REFERENCE_MS, d.Timestamp);
            Assert.Equal(25000 * 0.00267f - 45, d.TH[0]);
            Assert.Equal(30000 * 0.001907f - 6, d.TH[1]);
            Assert.Equal(new[] { 21.5f, 1012f }, d.TP);
            Assert.Equal(new[] { 7, 8, 9 }, d.Range);
            Assert.Equal(new[] { 105, 97, 100 }, d.ENC);
            Assert.Equal("105\t97\t100", d.getENCString());
        }

        [Fact]
        public void StreamSampleWithoutDeviceTimestampKeepsTheFrameTime()
        {
            // Mode 0x2 is AXL alone, so 6 bytes are enough.
            byte[] raw = new byte[6];
            Put(raw, 0, 1, 2, 3);
            Muse_Data d = Muse_Utils.retrieveData(0x2, raw, 42, 2f, 1f, 1f, 1f, new List<Muse_Data>());

            // With no EPOCH bit the timestamp argument stays as given.
            Assert.Equal(42UL, d.Timestamp);
            Assert.Equal(new[] { 2f, 4f, 6f }, d.Axl);
            Assert.Null(d.Gyro);
        }

        [Fact]
        public void CalibrationReadsEachAccelerometerSampleOfTheStreamPayload()
        {
            // 120 bytes are 20 accelerometer samples of 6 bytes, and sample k holds k, 2k and -k.
            byte[] payload = new byte[120];
            for (int k = 0; k < 20; k++)
                Put(payload, k * 6, (short)k, (short)(2 * k), (short)(-k));

            // Offset 114 reads the last sample, 19, 38 and -19, each scaled by 0.5.
            Assert.Equal(new[] { 19 * 0.5f, 38 * 0.5f, -19 * 0.5f }, Muse_Utils.DataTypeAXL(payload, 19 * 6, 0.5f).Axl);
        }

        [Fact]
        public void EncoderTotalsRunOnFromTheLog()
        {
            // The deltas sit at offset 6, so the reader must honour its offset.
            byte[] raw = new byte[12];
            Put(raw, 6, 2, -1, 4);
            List<Muse_Data> log = new List<Muse_Data>();

            // With an empty log the first totals equal the deltas; the call then appends the
            // sample to log.
            Assert.Equal(new[] { 2, -1, 4 }, Muse_Utils.DataTypeEncoder(raw, 6, log).ENC);
            // The second read adds the same deltas to the logged totals, so each value doubles.
            Assert.Equal(new[] { 4, -2, 8 }, Muse_Utils.DataTypeEncoder(raw, 6, log).ENC);
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void ReadFrameHasDestinationLengthAndTheReadBit()
        {
            // A read with no payload has length 1, and 0x02 | 0x80 = 0x82.
            byte[] frame = Muse_Utils.Cmd_Get(Muse_Utils.Muse_CommandList.CMD_GET_STATE);

            Assert.Equal(20, frame.Length);
            Assert.Equal(new byte[] { 0x00, 0x01, 0x82 }, frame.Take(3));
            // The frame is zero-padded to its fixed 20 bytes.
            Assert.All(frame.Skip(3), b => Assert.Equal(0, b));
        }

        [Fact]
        public void SetFramesCarryTheirPayloadAfterTheCommand()
        {
            // The length is 5 for the command plus four characters, and the write command has no
            // read bit.
            Assert.Equal(new byte[] { 0x00, 0x05, 0x0E, (byte)'M', (byte)'u', (byte)'s', (byte)'e', 0 }, Muse_Utils.Cmd_SetBleName("Muse").Take(8));
            byte[] longName = Muse_Utils.Cmd_SetBleName("ABCDEFGHIJKLMNOPQRS");
            // 19 characters are cut to 16, so the length is 17.
            Assert.Equal(17, longName[1]);
            Assert.Equal("ABCDEFGHIJKLMNOP", System.Text.Encoding.ASCII.GetString(longName, 3, 16));

            // Mode 0x10003 is sent low byte first in three bytes, then frequency code 4.
            Assert.Equal(new byte[] { 0x00, 0x05, 0x11, 0x03, 0x00, 0x01, 0x04 }, Muse_Utils.Cmd_SetLogMode(0x10003, 4).Take(7));
            Assert.Equal(new byte[] { 0x00, 0x03, 0x12, 0x01, 0x00 }, Muse_Utils.Cmd_SetUserConfiguration(true, false).Take(5));
            Assert.Equal(0x02, Muse_Utils.Cmd_SetUserConfiguration(false, true)[3]);

            // Two 4-byte floats give length 9, at offsets 3 and 7.
            byte[] thresholds = Muse_Utils.Cmd_SetThresholds(1.5f, 250f);
            Assert.Equal(new byte[] { 0x00, 0x09, 0x13 }, thresholds.Take(3));
            Assert.Equal(1.5f, BitConverter.ToSingle(thresholds, 3));
            Assert.Equal(250f, BitConverter.ToSingle(thresholds, 7));

            // 300 = 0x12C, sent as a 4-byte little-endian count.
            Assert.Equal(new byte[] { 0x00, 0x05, 0x30, 0x2C, 0x01, 0x00, 0x00 }, Muse_Utils.Cmd_StartFirmwareUpdate(300).Take(7));
        }

        [Fact]
        public void MemoryFramesNameTheFile()
        {
            // 258 = 0x0102, sent low byte first; the info request sets the read bit, 0x21 | 0x80 =
            // 0xA1.
            Assert.Equal(new byte[] { 0x00, 0x03, 0xA1, 0x02, 0x01 }, Muse_Utils.Cmd_MemoryFileInfo(258).Take(5));
            // A download sends the index, then the control byte, with no read bit.
            Assert.Equal(new byte[] { 0x00, 0x04, 0x22, 0x02, 0x00, 0x01 }, Muse_Utils.Cmd_MemoryFileDownload(2, 1).Take(6));
            // The download timer asks again for the file already open.
            Assert.Equal(new byte[] { 0x00, 0x04, 0x22, 0xFF, 0xFF, 0x01 }, Muse_Utils.Cmd_MemoryFileDownload(-1, 1).Take(6));
            // Erase uses the memory status command with payload 0x01.
            Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x01 }, Muse_Utils.Cmd_EraseMemory().Take(4));
        }

        [Fact]
        public void StateFrameCarriesTheStreamModeAndFrequencyOrNothing()
        {
            // 0x10003 | 4 << 24 gives bytes 03 00 01 04: the mode in three bytes, then frequency
            // code 4.
            byte[] stream = Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_STREAMING, BitConverter.GetBytes(0x10003u | (4u << 24)));
            Assert.Equal(new byte[] { 0x00, 0x06, 0x02, (byte)Muse_HW.SystemState.STATE_STREAMING, 0x03, 0x00, 0x01, 0x04, 0 }, stream.Take(9));

            // With null parameters only the state byte follows the command, so the length is 2.
            byte[] idle = Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_IDLE, null);
            Assert.Equal(new byte[] { 0x00, 0x02, 0x02, (byte)Muse_HW.SystemState.STATE_IDLE, 0 }, idle.Take(5));
        }

        [Fact]
        public void CalibrationFramesAskForAndSendOneColumn()
        {
            // The read request is 0x14 | 0x80 = 0x94, followed by type 1 and column 2.
            Assert.Equal(new byte[] { 0x00, 0x03, 0x94, 0x01, 0x02 }, Muse_Utils.Cmd_GetCalibrationMatrix(1, 2).Take(5));

            // Column-major 3 x 4 matrix: column 2 holds entries 6, 7 and 8.
            float[] matrix = Enumerable.Range(0, 12).Select(i => i + 0.25f).ToArray();
            // Entry i holds i + 0.25, so column 2 should carry 6.25, 7.25 and 8.25.
            byte[] frame = Muse_Utils.Cmd_SetCalibrationMatrix(1, 2, matrix);
            // Type, column and three floats make a 14-byte payload, so the length is 15.
            Assert.Equal(new byte[] { 0x00, 0x0F, 0x14, 0x01, 0x02 }, frame.Take(5));
            Assert.Equal(new[] { 6.25f, 7.25f, 8.25f }, Enumerable.Range(0, 3).Select(i => BitConverter.ToSingle(frame, 5 + i * 4)));
        }
    }
}
