/*
 * Exercises USBNode against PtyDevice, a pseudo-terminal whose Reply callback plays the device.
 * The callback receives each request's command byte and payload and returns a frame to send back,
 * or null for silence. Each test installs a Reply, then Connect opens a fresh USBNode on the port;
 * Dispose closes the node before the terminal. Read requests carry the 0x80 bit on the command
 * code, so handlers either compare against the code ORed with READ or strip the bit with 0x7F. The
 * file tests build info payloads and pages byte by byte, then check the decoded samples, the
 * progress events and the acks recorded in Requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _talravo.Muse;
using Xunit;

namespace MuseV3Viewer.Tests
{
    /// <summary>
    /// USBNode driven as the USB window drives it, the test playing the node on a pseudo-terminal.
    /// </summary>
    public class UsbNodeTests : IDisposable
    {
        /// <summary>
        /// Set on the command byte of read requests; writes such as Download_File and Host_Ack
        /// arrive without it.
        /// </summary>
        private const byte READ = 0x80;
        private readonly PtyDevice device_ = new PtyDevice();
        private USBNode node_;

        // USBNode's DataReceived handler runs on the thread pool; on a 2-core machine the pool
        // starts too small for it while the test thread and the serial loop are busy.
        static UsbNodeTests() { ThreadPool.SetMinThreads(16, 16); }

        private USBNode Connect()
        {
            // The node is kept in node_ so Dispose can close it even when an assertion fails.
            node_ = new USBNode(device_.PortName);
            return node_;
        }

        public void Dispose()
        {
            node_?.closeConnection();
            device_.Dispose();
        }

        private static byte Code(Muse_HW.Command command) { return (byte)command; }

        /// <summary>
        /// Polls every 10 ms for up to ten seconds, then asserts the condition, so a timeout fails
        /// the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        [Fact]
        public void ConnectReadsTheStateAndReportsOthersThanConfigurationAsErrors()
        {
            byte state = (byte)Muse_HW.SystemState.Configuration;
            // Frame's second argument is the status byte, 0 for success as the erase test shows.
            // Only the state read gets an answer.
            device_.Reply = (command, payload) => command == (Code(Muse_HW.Command.Get_State) | READ)
                ? PtyDevice.Frame(command, 0, state) : null;
            USBNode node = Connect();

            Assert.Equal(Muse_HW.SystemState.Configuration, (Muse_HW.SystemState)node.getState());
            Assert.Equal("Configuration", Muse_Utils.GetDeviceStateString(node.getState()));

            // Changing the captured state makes later replies report streaming, so this checks
            // that getState asks the device again.
            state = (byte)Muse_HW.SystemState.STATE_STREAMING;
            Muse_HW.SystemState current = (Muse_HW.SystemState)node.getState();
            Assert.False(current == Muse_HW.SystemState.Configuration || current == Muse_HW.SystemState.Sleep);
        }

        [Fact]
        public void StatusReadsBatteryFirmwareIdAndDate()
        {
            DateTime date = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            bool split = false;
            device_.Reply = (command, payload) =>
            {
                byte[] frame;
                // Strips the read bit so one switch covers each request whatever flag it carries.
                switch ((Muse_HW.Command)(command & 0x7F))
                {
                    case Muse_HW.Command.Get_Battery_Charge: frame = PtyDevice.Frame(command, 0, 87); break;
                    // The two 7-character halves of the version text come back as separate
                    // entries.
                    case Muse_HW.Command.Get_Fw_Version: frame = PtyDevice.Frame(command, 0, System.Text.Encoding.UTF8.GetBytes("HW 1.00FW 2.13")); break;
                    // 0x1A2B as a little-endian uint is expected back as eight hex digits,
                    // 00001A2B.
                    case Muse_HW.Command.Get_ID: frame = PtyDevice.Frame(command, 0, BitConverter.GetBytes(0x1A2Bu)); break;
                    // The time reply is whole seconds since the Unix epoch, as a 4-byte int.
                    case Muse_HW.Command.Get_Time: frame = PtyDevice.Frame(command, 0, BitConverter.GetBytes((int)(date - DateTime.UnixEpoch).TotalSeconds)); break;
                    default: return null;
                }
                if (!split)
                    return frame;
                // In split mode the first three bytes go out alone and the rest follows 100 ms
                // later.
                device_.Write(frame[..3]);
                Thread.Sleep(100);
                return frame[3..];
            };
            USBNode node = Connect();

            Assert.Equal(87, node.getBatteryCharge());
            Assert.Equal(new[] { "HW 1.00", "FW 2.13" }, node.getFW());
            Assert.Equal("00001A2B", node.getID());
            Assert.Equal(date, node.getDate());

            // A reply whose bytes are still arriving when the first one is seen is read whole.
            split = true;
            Assert.Equal(87, node.getBatteryCharge());
            Assert.Equal(date, node.getDate());
        }

        /// <summary>
        /// A file-info payload: 40-bit start in ms from 1580000000 s, full-scale code, 3 mode
        /// bytes, frequency code.
        /// </summary>
        private static byte[] FileInfo(ulong startMs, byte fsCode, uint mode, byte frequency)
        {
            // Only the low five bytes of startMs and the low three of mode are kept, so higher
            // bytes are cut.
            byte[] info = new byte[10];
            Array.Copy(BitConverter.GetBytes(startMs), info, 5);
            info[5] = fsCode;
            Array.Copy(BitConverter.GetBytes(mode), 0, info, 6, 3);
            info[9] = frequency;
            return info;
        }

        private void ServeMemory(params byte[][] files)
        {
            device_.Reply = (command, payload) =>
            {
                if (command == (Code(Muse_HW.Command.Get_Memory_Status) | READ))
                    return PtyDevice.Frame(command, 0, 40, (byte)files.Length, 0);
                if (command == (Code(Muse_HW.Command.Get_File_Info) | READ))
                    return PtyDevice.Frame(command, 0, files[BitConverter.ToUInt16(payload, 0)]);
                return null;
            };
        }

        [Fact]
        public void MemoryStatusListsEachFileWithItsModeFrequencyAndFullScales()
        {
            // 1000 ms puts the first file one second past the base. 86400000 ms is exactly a day,
            // so the second file falls on the next day with a clock one second earlier.
            ServeMemory(FileInfo(1000, 0x00, 0x3, 4), FileInfo(86400000, 0x1B, 0x10010, 2));
            USBNode node = Connect();

            Assert.Equal(40, node.getMemoryStatus());
            Assert.Equal(new[] { "26/01/2020 00:53:21", "27/01/2020 00:53:20" }, node.file_list);
            Assert.Equal(new uint[] { 0x3, 0x10010 }, node.log_mode_list);
            Assert.Equal(new[] { 4, 2 }, node.log_freq_list);
            // 0x1B: gyroscope step 3, accelerometer step 2, magnetometer step 1, HDR step 0.
            Assert.Equal(new[] { 8.75f / 1000f, 0.07f }, node.gyro_fs_list);
            // Code 0x00 gives every sensor its first step, which is the first value in each list.
            Assert.Equal(new[] { 0.122f, 0.488f }, node.axl_fs_list);
            Assert.Equal(new[] { "4 G", "8 G" }, node.magn_fs_list_str);
            Assert.Equal(new[] { "100 g", "100 g" }, node.hdr_axl_fs_list_str);
        }

        private const uint FILE_MODE = 0x10043; // gyroscope, accelerometer, TH, encoder: 24 bytes a sample
        private const ulong PAGE_START_MS = 5000;

        /// <summary>
        /// A page: 8-byte header with its start time, samples first.. , then four 33s.
        /// </summary>
        private static byte[] Page(int first, int samples, bool goodTrailer = true)
        {
            // 85 samples fill the 2048-byte first page exactly (8 + 85 × 24). A later page holds
            // just its samples, 8 + 2 × 24 = 56 bytes, and every page adds four trailer bytes.
            byte[] page = new byte[(first == 0 ? 2048 : 8 + samples * 24) + 4];
            Array.Copy(BitConverter.GetBytes(PAGE_START_MS), page, 5);
            for (int s = 0; s < samples; s++)
            {
                // Per sample, the gyroscope words sit at offset 0, the accelerometer at 6, TH at
                // 12 and the encoder at 18, each as three 16-bit little-endian values.
                int offset = 8 + s * 24;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Gyroscope counts equal the sample's overall index and accelerometer counts
                    // its negative, so decoded values show where each sample landed.
                    BitConverter.GetBytes((short)(first + s)).CopyTo(page, offset + axis * 2);
                    BitConverter.GetBytes((short)(-(first + s))).CopyTo(page, offset + 6 + axis * 2);
                    BitConverter.GetBytes((short)(axis + 1)).CopyTo(page, offset + 18 + axis * 2);
                    // TH counts 25000 and 30000 (21.75 degrees, 51.21 %), then a third word.
                    BitConverter.GetBytes((ushort)(axis == 0 ? 25000 : axis == 1 ? 30000 : 7)).CopyTo(page, offset + 12 + axis * 2);
                }
            }
            for (int i = page.Length - 4; i < page.Length; i++)
                page[i] = goodTrailer ? (byte)33 : (byte)0;
            return page;
        }

        /// <summary>
        /// Serves one file of two pages (85 samples, then 2); badFirst sends the first page once
        /// with a wrong trailer.
        /// </summary>
        private void ServeFile(bool badFirst)
        {
            byte[][] pages = { Page(0, 85), Page(85, 2) };
            int next = 0;
            // spoiled starts false only when badFirst is set, so at most one bad page is ever
            // served.
            bool spoiled = !badFirst;
            byte[][] files = { FileInfo(0, 0x1B, FILE_MODE, 4) };
            device_.Reply = (command, payload) =>
            {
                // Status and info requests are both caught here; only the read-flagged status
                // request gets the status frame, and anything else gets the one file's info.
                if ((command & 0x7F) == Code(Muse_HW.Command.Get_Memory_Status) || (command & 0x7F) == Code(Muse_HW.Command.Get_File_Info))
                    return command == (Code(Muse_HW.Command.Get_Memory_Status) | READ)
                        ? PtyDevice.Frame(command, 0, 40, 1, 0) : PtyDevice.Frame(command, 0, files[0]);
                if (command == Code(Muse_HW.Command.Download_File))
                {
                    next = 0;
                    // Announces 2048 + 8 + 48 = 2104 bytes, the two pages without trailers, and
                    // resets the page counter.
                    return PtyDevice.Frame(command, 0, BitConverter.GetBytes(2048 + 8 + 2 * 24));
                }
                if (command == Code(Muse_HW.Command.Host_Ack) && payload[0] == 0x22)
                {
                    // A refused page (second byte 1) is sent again; an accepted one is followed by
                    // the next.
                    int index = payload[1] == 1 ? next - 1 : next++;
                    if (index >= pages.Length)
                        return null;
                    Thread.Sleep(50);
                    if (!spoiled)
                    {
                        spoiled = true;
                        // Served in place of the first page; its zeroed trailer makes the node
                        // refuse it, as the next test checks.
                        return Page(0, 85, false);
                    }
                    return pages[index];
                }
                return null;
            };
        }

        [Fact]
        public void ReadFileDecodesEveryPageIntoItsOwnSamples()
        {
            ServeFile(false);
            USBNode node = Connect();
            List<int> progress = new List<int>();
            node.newLogSample += (sender, value) => progress.Add(value);
            // The status read comes before readFile, as in the USB window.
            node.getMemoryStatus();

            Assert.True(node.readFile(0));
            // Waits up to ten seconds for acqLog to go false after the last page.
            WaitFor(() => !node.acqLog);

            USBNode.AcquisitionStamped item = Assert.Single(node.tempQueue);
            Assert.Equal(87, item.acquisitionList.Count);
            Assert.Equal("GYR + AXL + TH + ENC", item.log_mode);
            Assert.Equal(100, item.log_frequency);
            Assert.Equal(new List<string> { "2000 dps", "16 g", "8 G", "100 g" }, item.fs);
            Assert.Equal(FILE_MODE, item.file_mode);
            // Progress is reported per page: 2048 of 2104 bytes rounds down to 97, then 100.
            Assert.Equal(new[] { 97, 100 }, progress);

            Muse_Data first = item.acquisitionList[0], last = item.acquisitionList[86];
            // Both pages carry the 5000 ms start, and the base of 1580000000 s is added in
            // milliseconds.
            Assert.Equal(PAGE_START_MS + 1580000000000UL, last.Timestamp);
            Assert.Equal(new[] { 0f, 0f, 0f }, first.Gyro);
            // Code 0x1B scales gyroscope counts by 0.07 and accelerometer counts by 0.488; the
            // last sample has count 86.
            Assert.Equal(new[] { 86 * 0.07f, 86 * 0.07f, 86 * 0.07f }, last.Gyro);
            Assert.Equal(new[] { -86 * 0.488f, -86 * 0.488f, -86 * 0.488f }, last.Axl);
            // Encoder deltas 1, 2, 3 run on through both pages.
            Assert.Equal(new[] { 1, 2, 3 }, first.ENC);
            // Encoder values accumulate: 87 samples adding 1, 2, 3 give 87, 174, 261.
            Assert.Equal(new[] { 87, 174, 261 }, last.ENC);
            // The saved row has the two TH columns that the header names.
            double[] th = last.getTHString().Split('\t').Select(double.Parse).ToArray();
            Assert.Equal(2, th.Length);
            Assert.Equal(21.75, th[0], 2);
            Assert.Equal(51.21, th[1], 2);
            // The device got the first request's ack, then one ack for each page.
            Assert.Equal(3, device_.Requests.Count(r => r.command == Code(Muse_HW.Command.Host_Ack) && r.payload[1] == 0));
        }

        [Fact]
        public void PageWithAWrongTrailerIsRefusedAndSentAgain()
        {
            ServeFile(true);
            USBNode node = Connect();
            node.getMemoryStatus();

            Assert.True(node.readFile(0));
            WaitFor(() => !node.acqLog);

            // A refusing ack carries 0x22 and then 1, and the resent page still yields all 87
            // samples.
            Assert.Contains(device_.Requests, r => r.command == Code(Muse_HW.Command.Host_Ack) && r.payload[0] == 0x22 && r.payload[1] == 1);
            Assert.Equal(87, Assert.Single(node.tempQueue).acquisitionList.Count);
        }

        [Fact]
        public void EraseMemoryReportsTheDevicesAnswer()
        {
            byte status = 0;
            device_.Reply = (command, payload) => command == Code(Muse_HW.Command.Delete_File) ? PtyDevice.Frame(command, status) : null;
            USBNode node = Connect();

            // Status 0 reads as success and 1 as failure; the argument 1 goes out as the one-byte
            // payload.
            Assert.True(node.eraseMemory(1));
            status = 1;
            Assert.False(node.eraseMemory(1));
            Assert.Equal(new byte[] { 1 }, device_.Requests.Last().payload);
        }

        [Fact]
        public void ReadWithNoReplyReturnsTheDefaults()
        {
            USBNode node = Connect();

            // With no Reply set the terminal never answers, so the firmware strings keep their
            // defaults.
            Assert.Equal(new[] { "0.0.00", "0.0.00" }, node.getFW());
            // The date request gives up after its 2 s wait instead of blocking on the port.
            Task<DateTime> date = Task.Run(() => node.getDate());
            Assert.True(date.Wait(5000));
            Assert.Equal(DateTime.UnixEpoch, date.Result);
        }

        [Fact]
        public void FirmwareUploadSendsEveryPacketAndStopsAtARefusal()
        {
            // The 300 bytes run 0 to 255 and then 0 to 43, so comparing the received bytes checks
            // both order and completeness.
            byte[] image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            int packets = 0, refuseAt = 0;
            List<byte> received = new List<byte>();
            device_.Reply = (command, payload) =>
            {
                if (command == Code(Muse_HW.Command.Jump))
                    return PtyDevice.Frame(command, 0);
                if (command != Code(Muse_HW.Command.Upload_Firmware))
                    return null;
                received.AddRange(payload);
                return PtyDevice.Frame(command, (byte)(++packets == refuseAt ? 1 : 0));
            };
            USBNode node = Connect();
            List<(int, bool)> events = new List<(int, bool)>();
            node.packetUploaded += (sender, value, state) => events.Add((value, state));

            // Jump is answered with status 0, which startBootLoader reports as true.
            Assert.True(node.startBootLoader());
            Assert.True(node.uploadFirmware(image));
            Assert.Equal(image, received);
            // The percentages 42, 85 and 100 match 128, 256 and 300 of the 300 bytes, rounded
            // down.
            Assert.Equal(new[] { (42, true), (85, true), (100, true) }, events);

            events.Clear();
            packets = 0;
            refuseAt = 2;
            Assert.False(node.uploadFirmware(image));
            // Refusing the second packet reports it with false, no later packet is reported, and
            // uploadFirmware returns false.
            Assert.Equal(new[] { (42, true), (85, false) }, events);
        }
    }
}
