/*
 * Drives a device over a serial port with a framed request and reply protocol, and downloads its
 * logged files page by page. Commands are written by transmitMessage, and most queries then poll
 * receiveMessage and check the echoed command byte before reading data from byte 6.
 * getMemoryStatus fills per-file lists of start times, modes, frequencies and scale factors.
 * readFile sets current_file as an index into those lists, then arms the download by setting
 * acqLog and starting a 500 ms timer. From then on DataReceivedHandler, raised by the port on its
 * own thread, decodes each page into Muse_Data samples, acknowledges it and restarts the timer,
 * while PacketKO runs on silence. When the received byte count reaches the announced size, a copy
 * of the samples is queued in tempQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using _talravo.Muse;
using Color = System.Drawing.Color;
using System.Timers;

namespace MuseV3Viewer
{
	public class USBNode
	{
        /// <summary>
        /// Fires PacketKO after 500 ms without a valid page; readFile starts it, each accepted page
        /// restarts it, and the end or abandonment of a download stops it.
        /// </summary>
        private System.Timers.Timer spTimer_;
        public event Muse_packetUploaded packetUploaded;
        /// <summary>
        /// Raised with the download percentage after each accepted page.
        /// </summary>
        public event Muse_pageDownloaded newLogSample;
        SerialPort comPort = new SerialPort();
        public List<byte[]> byteList = new List<byte[]>();
        public List<List<byte[]>> tempByteQueue = new List<List<byte[]>>();
        /// <summary>
        /// Samples decoded from the current download; readFile clears it, and its last entry also
        /// supplies the base values that ENC deltas are added to.
        /// </summary>
        public List<Muse_Data> acquisitionList = new List<Muse_Data>();
        /// <summary>
        /// One entry per completed download, appended when the received byte count reaches the file
        /// size; the shown code only appends to it.
        /// </summary>
        public List<AcquisitionStamped> tempQueue = new List<AcquisitionStamped>();
        private string _portName;
        private ushort currentFileIndex;
        public bool acqLog;
        /// <summary>
        /// file_list and the lists below are filled in lockstep by getMemoryStatus, so one index
        /// selects the same file in each; current_file is that index during decoding.
        /// </summary>
        public List<string> file_list = new List<string>();
        public List<uint> log_mode_list = new List<uint>();
        public List<int> log_freq_list = new List<int>();
        public List<float> axl_fs_list = new List<float>();
        public List<float> gyro_fs_list = new List<float>();
        public List<float> magn_fs_list = new List<float>();
        public List<float> hdr_axl_fs_list = new List<float>();
        public List<string> axl_fs_list_str = new List<string>();
        public List<string> gyro_fs_list_str = new List<string>();
        public List<string> magn_fs_list_str = new List<string>();
        public List<string> hdr_axl_fs_list_str = new List<string>();

        /// <summary>
        /// Size in bytes announced by the device for the file being downloaded, reset to 0 when the
        /// download completes.
        /// </summary>
        int file_dimension;
        /// <summary>
        /// Page data bytes accepted so far, excluding trailers; reaching file_dimension ends the
        /// download.
        /// </summary>
        int received_bytes;
        int current_readout_file_index;
        /// <summary>
        /// Data bytes in a full page; each page frame also carries a 4-byte trailer, so a full
        /// frame is 2052 bytes.
        /// </summary>
        int page_length = 2048;
        /// <summary>
        /// Consecutive timer firings without a valid page; each accepted page resets it.
        /// </summary>
        int ack_ko_attempts;
        /// <summary>
        /// Seconds used as the base for device timestamps, which count milliseconds from this
        /// value.
        /// </summary>
        ulong reference_epoch = 1580000000;
        float axl_base_sensitivity = 0.122f;
        float gyro_base_sensitivity = 8.75f / 1000f;
        float hdr_axl_base_sensitivity = 49.0f;
        float magn_base_sensitivity = 0.14615609f;
        /// <summary>
        /// Index into the per-file lists for the file being downloaded, set by readFile.
        /// </summary>
        int current_file;

		/// <summary>
		/// Opens the named port at 921600 baud, 8 data bits, one stop bit, no parity and DTR on,
		/// hooks DataReceivedHandler, clears both buffers and creates the acknowledgment timer
		/// without starting it.
		/// </summary>
		public USBNode(string comName)
		{
            _portName = comName;
            try
            {
                comPort.BaudRate = 921600; //921600 initial baudrate
                comPort.DataBits = 8;
                comPort.StopBits = StopBits.One;
                comPort.Parity = Parity.None;
                comPort.PortName = _portName;
                // The handler runs on the thread SerialPort raises events on, not the caller's,
                // and shares download state with the timer and the command methods.
                comPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                byteList = new List<byte[]>();
                acquisitionList = new List<Muse_Data>();
                comPort.DtrEnable = true;
                if (comPort.IsOpen) { comPort.Close(); }

                while (!comPort.IsOpen)
                {
                    comPort.Open();
                }
                Console.WriteLine("Port " + _portName + " opened at " + DateTime.Now.ToString() + "\n");
            }
            catch (Exception ex)
            {// Se da errore riprova la prima volta altrimenti va in errore.
                Console.WriteLine("First attempt to open port " + _portName + " failed. Re-connecting...");
                while (!comPort.IsOpen)
                {                    
                    comPort.Open();  // try to open again
                }
                Console.WriteLine("Port " + _portName + " opened at " + DateTime.Now.ToString() + "\n");
                
            }
            // Clears both buffers so that the first reply read belongs to the first command sent.
            emptyBuffer();
            spTimer_ = new System.Timers.Timer(500);
            spTimer_.Elapsed += PacketKO;
        }

        /// <summary>
        /// Runs when 500 ms pass without a valid page. It drops buffered bytes and sends a Host_Ack
        /// for Download_File whose second byte is 1, where an accepted page gets 0, then re-arms
        /// the timer.
        /// </summary>
        public void PacketKO(Object sender, EventArgs e)
        {
            spTimer_.Stop();
            comPort.DiscardInBuffer();
            byte[] nack_payload = new byte[8];
            nack_payload[0] = (byte)Muse_HW.Command.Download_File;
            nack_payload[1] = 1;
            transmitMessage(Muse_HW.Command.Host_Ack, 2, nack_payload, false);
            ack_ko_attempts++;
            // On the sixth consecutive firing, when the count passes 5, the download is abandoned:
            // acqLog is cleared so DataReceivedHandler ignores further bytes, and the timer is
            // left stopped.
            if (ack_ko_attempts > 5)
            {
                acqLog = false;
                ack_ko_attempts = 0;
                received_bytes = 0;
            }
            else
                spTimer_.Start();
        }

		public void closeConnection()
		{
            comPort.Close();
        }

        void ByteReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (acqLog)
            {
                byte[] rx_buffer = new byte[page_length + 4]; // + 4 apr 2024
                int bytes_to_read = page_length;
                if (file_dimension - received_bytes < page_length)
                    bytes_to_read = file_dimension - received_bytes;
                bytes_to_read = bytes_to_read + 4; // + 4 apr 2024
                if (comPort.BytesToRead >= bytes_to_read)
                {
                    comPort.Read(rx_buffer, 0, bytes_to_read);
                    if (rx_buffer[bytes_to_read - 4] == 33 && rx_buffer[bytes_to_read - 3] == 33 && rx_buffer[bytes_to_read - 2] == 33 && rx_buffer[bytes_to_read - 1] == 33)
                    {
                        spTimer_.Stop();
                        ack_ko_attempts = 0;
                        int header_offset = 8;
                        int packets = (bytes_to_read - 4 - header_offset) / Muse_Utils.GetPacketDimension(log_mode_list[current_file]);

                        byte[] page = new byte[bytes_to_read - 4];
                        Buffer.BlockCopy(rx_buffer, 0, page, 0, bytes_to_read - 4);
                        byteList.Add(page);

                        received_bytes += (bytes_to_read - 4);
                        rx_buffer[0] = (byte)Muse_HW.Command.Download_File;
                        rx_buffer[1] = 0;
                        transmitMessage(Muse_HW.Command.Host_Ack, 2, rx_buffer, false);

                        comPort.DiscardInBuffer();
                        if (newLogSample != null)
                            newLogSample(this, (int)((float)received_bytes / file_dimension * 100.0f));
                        spTimer_.Start();
                    }
                }
                if (received_bytes >= file_dimension)
                {
                    acqLog = false;
                    file_dimension = 0;
                    received_bytes = 0;
                    List<byte[]> tempByteList = new List<byte[]>(byteList);
                    tempByteQueue.Add(tempByteList);
                    spTimer_.Stop();
                }
            }
        }

        /// <summary>
        /// Handles at most one page per event while a download is active. Until the whole expected
        /// frame is buffered it does nothing, so several events may pass before a page is decoded.
        /// </summary>
        void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (acqLog)
            {
                byte[] rx_buffer = new byte[page_length + 4]; // + 4 apr 2024
                int bytes_to_read = page_length;
                // The last page is shorter: with file_dimension 5000, the pages carry 2048, 2048
                // and then 904 bytes, and each gets 4 trailer bytes on top.
                if (file_dimension - received_bytes < page_length)
                    bytes_to_read = file_dimension - received_bytes;
                bytes_to_read = bytes_to_read + 4; // + 4 apr 2024
                // With too few bytes buffered the handler just returns, and the next DataReceived
                // event checks again.
                if (comPort.BytesToRead >= bytes_to_read)
                {
                    comPort.Read(rx_buffer, 0, bytes_to_read);
                    // A page counts only if its last four bytes all equal 33; otherwise the bytes
                    // already read are dropped and the next timer firing follows.
                    if (rx_buffer[bytes_to_read - 4] == 33 && rx_buffer[bytes_to_read - 3] == 33 && rx_buffer[bytes_to_read - 2] == 33 && rx_buffer[bytes_to_read - 1] == 33)
                    {
                        spTimer_.Stop();
                        ack_ko_attempts = 0;
                        int header_offset = 8;
                        // The first 8 bytes are a page header and the rest are fixed-size packets;
                        // a full page with a packet size of 12 gives (2052 - 4 - 8) / 12 = 170
                        // packets, and leftover bytes are ignored.
                        int packets = (bytes_to_read - 4 - header_offset) / Muse_Utils.GetPacketDimension(log_mode_list[current_file]);
                        float[] field_values = new float[3];
                        int[] int_field_values = new int[3];
                        int i, j, h, k, o;
                        // The header's low 40 bits are milliseconds from reference_epoch; adding
                        // reference_epoch * 1000 turns them into milliseconds since the Unix
                        // epoch, the timestamp of every packet on the page that has no EPOCH
                        // field.
                        ulong page_epoch = BitConverter.ToUInt64(rx_buffer, 0);
                        page_epoch = page_epoch & 0xFFFFFFFFFF;
                        page_epoch = page_epoch + (ulong)(reference_epoch * 1000);

                        for (i = 0; i < packets; i++)
                        {
                            // field_values and int_field_values are scratch arrays: each
                            // field of each Muse_Data receives its own copy of them.
                            Muse_Data md = new Muse_Data();
                            md.Timestamp = page_epoch;
                            // Fields come in the fixed order GYRO, AXL, MAGN, HDR_AXL, QUAT,
                            // EPOCH, TH, TP, RANGE, ENC, each present only if its bit is set in
                            // the file's mode; header_offset moves past each, so reordering these
                            // blocks would misread every later field.
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.GYRO)) > 0)
                            {
                                for (j = 0; j < 3; j++)
                                {
                                    // Each raw value is a signed 16-bit count multiplied by the
                                    // file's scale factor from getMemoryStatus; -100 with a factor
                                    // of 0.07 gives -7.
                                    field_values[j] = BitConverter.ToInt16(rx_buffer, header_offset + j * 2);
                                    field_values[j] = field_values[j] * (this.gyro_fs_list[current_file]);
                                }
                                md.Gyro = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.GYRO);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.AXL)) > 0)
                            {
                                for (h = 0; h < 3; h++)
                                {
                                    field_values[h] = BitConverter.ToInt16(rx_buffer, header_offset + h * 2);
                                    field_values[h] = field_values[h] * (this.axl_fs_list[current_file]);
                                }
                                md.Axl = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.AXL);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.MAGN)) > 0)
                            {
                                for (k = 0; k < 3; k++)
                                {
                                    field_values[k] = BitConverter.ToInt16(rx_buffer, header_offset + k * 2);
                                    field_values[k] = field_values[k] * this.magn_fs_list[current_file];
                                }
                                md.Magn = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.MAGN);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.HDR_AXL)) > 0)
                            {
                                for (o = 0; o < 3; o++)
                                {
                                    // HDR_AXL values are also divided by 16: raw 320 with a factor
                                    // of 2 gives 320 * 2 / 16 = 40.
                                    field_values[o] = BitConverter.ToInt16(rx_buffer, header_offset + o * 2);
                                    field_values[o] *= this.hdr_axl_fs_list[current_file];
                                    field_values[o] /= 16;
                                }
                                md.HDR_Axl = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.HDR_AXL);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.QUAT)) > 0)
                            {
                                for (int q = 0; q < 3; q++)
                                {
                                    field_values[q] = BitConverter.ToInt16(rx_buffer, header_offset + q * 2);
                                    // Dividing by 32767 maps the signed 16-bit range onto about -1
                                    // to 1; the three values fill slots 1 to 3.
                                    field_values[q] /= 32767f;
                                    md.Quaternion[q + 1] = field_values[q];
                                }
                                // Only x, y and z are sent; w is rebuilt assuming a unit
                                // quaternion, for example x=y=z=0.5 gives w=sqrt(1-0.75)=0.5. If
                                // rounding pushes the sum above 1, w is 0.
                                md.Quaternion[0] = (float)Math.Sqrt(Math.Max(0, 1.0f - (md.Quaternion[1] * md.Quaternion[1] + md.Quaternion[2] * md.Quaternion[2] + md.Quaternion[3] * md.Quaternion[3])));
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.QUAT);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.EPOCH)) > 0)
                            {
                                byte[] epoch_test_instance = new byte[8];
                                // The EPOCH field is 6 bytes, copied into a zeroed 8-byte array so
                                // ToUInt64 can read it, then masked to 48 bits and offset like the
                                // page header; it replaces the page time for this sample only.
                                Array.Copy(rx_buffer, header_offset, epoch_test_instance, 0, 6);
                                ulong epoch = BitConverter.ToUInt64(epoch_test_instance, 0);
                                epoch = epoch & 0xFFFFFFFFFFFF;
				                epoch = epoch + (ulong)(reference_epoch * 1000);
                                md.Timestamp = epoch;
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.EPOCH);
                            }

                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.TH)) > 0)
                            {
                                field_values[0] = BitConverter.ToUInt16(rx_buffer, header_offset);
                                // Both unsigned 16-bit values are scaled linearly: raw 0 gives
                                // -45, and raw 10000 gives 26.7 - 45 = -18.3; the second value
                                // gives -6 for raw 0.
                                field_values[0] = field_values[0] * 0.00267f - 45f;
                                field_values[1] = BitConverter.ToUInt16(rx_buffer, header_offset + 2);
                                field_values[1] = field_values[1] * 0.001907f - 6.0f;
                                md.TH = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.TH);
                            }
                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.TP)) > 0)
                            {
                                // Reads bytes 0 to 4 of the field: a signed 16-bit value at offset
                                // 3 divided by 100, and a 24-bit unsigned value built from the
                                // first three bytes divided by 4096, so 409600 gives 100.
                                field_values[0] = BitConverter.ToInt16(rx_buffer, header_offset + 3);
                                field_values[0] = field_values[0] / 100.0f;
                                field_values[1] = (((uint)(rx_buffer[header_offset]) & 0x000000FF) | (((uint)(rx_buffer[header_offset + 1]) << 8) & 0x0000FF00) | (((uint)(rx_buffer[header_offset + 2]) << 16) & 0x00FF0000));
                                field_values[1] = field_values[1] / 4096.0f;
                                md.TP = (float[])field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.TP);
                            }

                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.RANGE)) > 0)
                            {
                                // Three unsigned 16-bit values stored unscaled as ints.
                                int_field_values[0] = BitConverter.ToUInt16(rx_buffer, header_offset);
                                int_field_values[1] = BitConverter.ToUInt16(rx_buffer, header_offset + 2);
                                int_field_values[2] = BitConverter.ToUInt16(rx_buffer, header_offset + 4);
                                md.Range = (int[])int_field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.RANGE);
                            }

                            if ((log_mode_list[current_file] & ((uint)Muse_HW.Acquisition_Type.ENC)) > 0)
                            {
                                for (h = 0; h < 3; h++)
                                {
                                    // ENC values are deltas added to the same axis of the last
                                    // stored sample, so a previous 100 with delta -3 gives 97; the
                                    // first sample of a download keeps its raw value because
                                    // readFile cleared acquisitionList.
                                    int_field_values[h] = BitConverter.ToInt16(rx_buffer, header_offset + h * 2);
                                    if (acquisitionList.Count > 0)
                                        int_field_values[h] = int_field_values[h] + acquisitionList[acquisitionList.Count - 1].ENC[h];
                                }
                                md.ENC = (int[])int_field_values.Clone();
                                header_offset += Muse_Utils.GetPacketDimension((uint)Muse_HW.Acquisition_Type.ENC);
                            }
                            acquisitionList.Add(md);
                        }

                        // Only page data is counted, not the 4-byte trailer.
                        received_bytes += (bytes_to_read - 4);
                        // rx_buffer is reused as the ack payload; only its first two bytes,
                        // Download_File and 0, are sent.
                        rx_buffer[0] = (byte)Muse_HW.Command.Download_File;
                        rx_buffer[1] = 0;
                        transmitMessage(Muse_HW.Command.Host_Ack, 2, rx_buffer, false);

                        // Bytes already buffered are dropped, so the next read starts with bytes
                        // that arrive after this ack.
                        comPort.DiscardInBuffer();
                        if (newLogSample != null)
                            newLogSample(this, (int)((float)received_bytes / file_dimension * 100.0f));
                        spTimer_.Start();
                    }
                }
                // Checked after every event while active, including events with no complete page.
                // At the end, metadata from the per-file lists and a copy of the samples are
                // queued, and the download state is reset.
                if (received_bytes >= file_dimension)
                {
                    AcquisitionStamped info;
                    info.id = currentFileIndex;
                    info.log_mode = Muse_Utils.ExtractMode(log_mode_list[current_file]);
                    info.log_frequency = getLogFreq();
                    info.fs = getCurrentFS();
                    info.file_mode = getCurrentFileMode();
                    // A new list is made, so readFile clearing acquisitionList later leaves the
                    // queued entry intact; the Muse_Data objects themselves are shared.
                    info.acquisitionList = new List<Muse_Data>(acquisitionList);
                    tempQueue.Add(info);
                    acqLog = false;
                    file_dimension = 0;
                    received_bytes = 0;
                    spTimer_.Stop();
                }

            }
        }
        
        /// <summary>
        /// One finished download: the file index, the mode name from ExtractMode, the rate from
        /// getLogFreq, the scale strings in getCurrentFS order, the raw mode mask and the decoded
        /// samples.
        /// </summary>
        public struct AcquisitionStamped
        {
            public ushort id;
            public string log_mode;
            public int log_frequency;
            public List<string> fs;
            public uint file_mode;
            public List<_talravo.Muse.Muse_Data> acquisitionList;
        }        



        // COMMAND METHODS PART
        public void emptyBuffer()
        {
            // Each command method calls this first, so its reply check does not see bytes left
            // over from an earlier exchange.
            comPort.DiscardInBuffer();
            comPort.DiscardOutBuffer();
        }
        /// <summary>
        /// Sends Jump with the APP target as a one-byte payload and does not wait for a reply.
        /// </summary>
        public void startApplication()
        {
            emptyBuffer();

            byte[] payload_start = new byte[10];
            payload_start[0] = (int)Muse_HW.StartupTarget.APP;
            this.transmitMessage(Muse_HW.Command.Jump, 1, payload_start, false);

            return;
        }
        /// <summary>
        /// Sends Jump with the BOOTLOADER target and returns true only if a reply echoes Jump
        /// without the 0x80 read flag and has zero in bytes 2 and 5.
        /// </summary>
        public bool startBootLoader()
        {
            emptyBuffer();

            byte[] payload_start = new byte[10];
            payload_start[0] = (int)Muse_HW.StartupTarget.BOOTLOADER;
            this.transmitMessage(Muse_HW.Command.Jump, 1, payload_start, false);

            // The 10-byte send buffer doubles as the receive buffer, so a reply frame longer than
            // 10 bytes fails the length check.
            uint rx_length = this.receiveMessage(payload_start);
            if (rx_length > 0)
            {
                if (payload_start[2] == 0 && payload_start[4] == (byte)Muse_HW.Command.Jump && payload_start[5] == 0)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Query replies are checked the same way here and below: byte 2 zero, byte 3 the payload
        /// length, byte 4 the command with 0x80 set, byte 5 zero, data from byte 6. Returns data
        /// byte 6, or 0 on any failure, so a 0 result is ambiguous.
        /// </summary>
        public byte getState()
        {
            emptyBuffer();

            byte rsp = 0;

            byte[] rx_buffer = new byte[20];

            transmitMessage(Muse_HW.Command.Get_State, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_State | 0x80) && rx_buffer[5] == 0)
                {
                    rsp = rx_buffer[6];
                }
            }
            return rsp;
        }

        /// <summary>
        /// Same pattern as getState, returning data byte 6 as an int, or 0 on failure.
        /// </summary>
        public int getBatteryCharge()
        {
            emptyBuffer();

            int rsp = 0;

            byte[] rx_buffer = new byte[20];
            
            this.transmitMessage(Muse_HW.Command.Get_Battery_Charge, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_Battery_Charge | 0x80) && rx_buffer[5] == 0)
                {
                    rsp = rx_buffer[6];
                }
            }
            return rsp;
        }

        /// <summary>
        /// Returns the unsigned 16-bit value at byte 6 as a float without scaling, or 0 on failure.
        /// </summary>
        public float getBatteryVoltage()
        {
            emptyBuffer();

            float rsp = 0;

            byte[] rx_buffer = new byte[20];

            this.transmitMessage(Muse_HW.Command.Get_Battery_Voltage, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_Battery_Voltage | 0x80) && rx_buffer[5] == 0)
                {
                    rsp = BitConverter.ToUInt16(rx_buffer, 6);
                }
            }
            return rsp;
        }

        /// <summary>
        /// Returns two 7-byte UTF-8 strings taken from bytes 6 to 12 and 13 to 19, or the "0.0.00"
        /// defaults if the reply is missing or too short.
        /// </summary>
        public string[] getFW()
        {
            emptyBuffer();

            string[] rsps = { "0.0.00", "0.0.00" };

            byte[] rx_buffer = new byte[50];

            this.transmitMessage(Muse_HW.Command.Get_Fw_Version, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                // The length byte also counts the two echo bytes, so (length - 2) / 2 >= 7
                // requires at least 14 data bytes: length 16 passes, while 15 gives 6 and fails.
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_Fw_Version | 0x80) && rx_buffer[5] == 0
                    && rx_buffer[3] >= 2 && (rx_buffer[3] - 2) / 2 >= 7)
                {
                    // Each version string is 7 bytes, whatever the reply's length.
                    byte[] version_bytes = new byte[7];
                    for (int i = 0; i < 7; i++)
                    {
                        version_bytes[i] = rx_buffer[6 + i];
                    }
                    rsps[0] = Encoding.UTF8.GetString(version_bytes);

                    for (int i = 0; i < 7; i++)
                    {
                        version_bytes[i] = rx_buffer[13 + i];
                    }
                    rsps[1] = Encoding.UTF8.GetString(version_bytes);

                }
            }
            return rsps;


        }
        /// <summary>
        /// Sends the current UTC time as whole seconds since the Unix epoch, cast to a 4-byte uint,
        /// and succeeds when Set_Time is echoed without the read flag.
        /// </summary>
        public bool setDate()
        {
            emptyBuffer();

            TimeSpan elapsedTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            UInt32 seconds = (UInt32)elapsedTime.TotalSeconds;
            byte[] rx_buffer = BitConverter.GetBytes(seconds);
            // BitConverter follows host byte order, and reversing on big-endian hosts makes the
            // bytes little-endian in both cases.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(rx_buffer);
            this.transmitMessage(Muse_HW.Command.Set_Time, 4, rx_buffer, false);

            rx_buffer = new byte[50];
            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == (byte)Muse_HW.Command.Set_Time && rx_buffer[5] == 0)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Reads the device clock. Unlike the other queries, it waits for exactly 12 bytes and
        /// checks the frame markers itself; on timeout or a mismatched reply it returns the epoch
        /// base with no seconds added.
        /// </summary>
        public DateTime getDate()
        {
            emptyBuffer();
            DateTime device_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            byte[] rx_buffer = new byte[20];
            transmitMessage(Muse_HW.Command.Get_Time, 0, rx_buffer, true);
            DateTime init = DateTime.Now;
            TimeSpan timeout;
            do
            {
                if (comPort.BytesToRead >= 12)
                    break;
                timeout = DateTime.Now - init;
            }
            while (timeout.TotalMilliseconds < 2000);
            // A reply is read only when the whole frame arrived within the 2 s wait, so the read
            // below never blocks.
            timeout = DateTime.Now - init;

            if (timeout.TotalMilliseconds < 2000)
            {
                comPort.Read(rx_buffer, 0, 12);
                if ((rx_buffer[0] == 0x3f) && (rx_buffer[1] == 0x21) && (rx_buffer[10] == 0x21) && (rx_buffer[11] == 0x3f)
                    && rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_Time | 0x80) && rx_buffer[5] == 0)
                {

                    // The seconds are a signed 32-bit count at byte 6, added to the epoch base.
                    int seconds = BitConverter.ToInt32(rx_buffer, 6);
                    device_epoch = device_epoch.AddSeconds(seconds);
                    return device_epoch;
                }

            }


            return device_epoch;
        }

        /// <summary>
        /// Returns the 32-bit value at byte 6 as 8 upper-case hex digits, so 0x1A2B gives
        /// "00001A2B"; returns an empty string on failure.
        /// </summary>
        public string getID()
        {
            emptyBuffer();

            string rsp = "";
            
            byte[] rx_buffer = new byte[20];

            transmitMessage(Muse_HW.Command.Get_ID, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_ID | 0x80))
                {
                    rsp = BitConverter.ToUInt32(rx_buffer,6).ToString("X8");
                }
            }

            return rsp;
        }
        /// <summary>
        /// Returns data byte 6. When the device reports files, it rebuilds the per-file lists by
        /// sending one Get_File_Info per index; list position matches the file index as long as
        /// every reply arrives.
        /// </summary>
        public int getMemoryStatus()
        {
            emptyBuffer();

            int rsp = 0;

            byte[] rx_buffer = new byte[5000];

            transmitMessage(Muse_HW.Command.Get_Memory_Status, 0, rx_buffer, true);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_Memory_Status | 0x80) && rx_buffer[5] == 0)
                {
                    rsp = rx_buffer[6];
                    // The file count is the unsigned 16-bit value at bytes 7 and 8.
                    int numFiles = BitConverter.ToUInt16(rx_buffer, 7);
                    if (numFiles > 0)
                    {
                        // The eleven lists are cleared together so their lengths stay equal.
                        file_list.Clear();
                        log_mode_list.Clear();
                        log_freq_list.Clear();
                        axl_fs_list.Clear();
                        gyro_fs_list.Clear();
                        magn_fs_list.Clear();
                        hdr_axl_fs_list.Clear();
                        axl_fs_list_str.Clear();
                        gyro_fs_list_str.Clear();
                        magn_fs_list_str.Clear();
                        hdr_axl_fs_list_str.Clear();
                        for (int ind = 0; ind < numFiles; ind++)
                        {
                            // The 2-byte index is the request payload, sent in little-endian
                            // order; rx_buffer is then replaced with a fresh 5000-byte receive
                            // buffer.
                            rx_buffer = BitConverter.GetBytes((UInt16)ind);
                            if (!BitConverter.IsLittleEndian)
                                Array.Reverse(rx_buffer);
                            transmitMessage(Muse_HW.Command.Get_File_Info, 2, rx_buffer, true);
                            rx_buffer = new byte[5000];
                            rx_length = this.receiveMessage(rx_buffer);
                            // A missing reply ends the loop, leaving the lists shorter than
                            // numFiles, and readFile with a later index would then index past
                            // their end.
                            if (rx_length == 0)
                                break;
                            if (rx_buffer[2] == 0 && rx_buffer[4] == ((byte)Muse_HW.Command.Get_File_Info | 0x80) && rx_buffer[5] == 0)
                            {
                                // Bytes 6 to 10 hold the 40-bit start time in milliseconds from
                                // reference_epoch; 3,600,000 becomes 3600 s plus reference_epoch,
                                // converted to a UTC DateTime and formatted day first.
                                ulong epoch = BitConverter.ToUInt64(rx_buffer, 6);
                                epoch = epoch & 0xFFFFFFFFFF;
                                epoch = epoch / 1000;
                                epoch = epoch + this.reference_epoch;

                                DateTime device_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                device_epoch = device_epoch.AddSeconds(epoch);
                                String file_info = device_epoch.ToString("dd/MM/yyyy HH:mm:ss");
                                file_list.Add(file_info);
                                // Byte 11 packs the scale settings; the numeric factors feed
                                // decoding and the strings feed AcquisitionStamped.fs.
                                Muse_HW.FullScales resolutions = Muse_Utils.ExtractMEMSResolutions(rx_buffer[11]);
                                this.gyro_fs_list.Add(resolutions.current_gyr_resolution);
                                this.axl_fs_list.Add(resolutions.current_axl_resolution);
                                this.hdr_axl_fs_list.Add(resolutions.current_hdr_resolution);
                                this.magn_fs_list.Add(resolutions.current_mag_resolution);
                                this.gyro_fs_list_str.Add(resolutions.gyr_fsStr);
                                this.axl_fs_list_str.Add(resolutions.axl_fsStr);
                                this.hdr_axl_fs_list_str.Add(resolutions.hdr_fsStr);
                                this.magn_fs_list_str.Add(resolutions.mag_fsStr);
                                // Bytes 12 to 14 are the mode mask, with the fourth byte read
                                // masked off; byte 15 is a frequency code that getLogFreq
                                // multiplies by 25.
                                uint log_mode_32 = BitConverter.ToUInt32(rx_buffer, 12);
                                log_mode_32 = log_mode_32 & 0xFFFFFF;
                                this.log_mode_list.Add(log_mode_32);
                                this.log_freq_list.Add((int)rx_buffer[15]);
                            }
                        }
                    }
                    else
                    {
                        // With no files, only file_list is replaced; the other lists keep their
                        // earlier contents.
                        file_list = new List<string>();

                    }
                }
            }

            return rsp;        
        }
        /// <summary>
        /// Sends bulk_erase as a one-byte Delete_File payload; success needs a plain Delete_File
        /// echo with zero in bytes 2 and 5.
        /// </summary>
        public bool eraseMemory(byte bulk_erase)
        {
            emptyBuffer();
            
            byte[] rx_buffer = new byte[20];

            rx_buffer[0] = bulk_erase;
            transmitMessage(Muse_HW.Command.Delete_File, 1, rx_buffer, false);

            uint rx_length = this.receiveMessage(rx_buffer);

            if (rx_length > 0)
            {
                if (rx_buffer[2] == 0 && rx_buffer[4] == (byte)Muse_HW.Command.Delete_File && rx_buffer[5] == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Starts a download: the reply gives the file size, and the pages arrive later through
        /// DataReceivedHandler. getMemoryStatus must already have filled the lists past arg,
        /// because decoding indexes them with current_file.
        /// </summary>
        public bool readFile(UInt16 arg)
        {

            if (arg >= 0)
            {
                currentFileIndex = arg;

                // Cleared before acqLog is set, so the ENC deltas and the final copy start from an
                // empty list.
                acquisitionList.Clear();
                byteList.Clear();

                emptyBuffer();

                byte[] rx_buffer = new byte[20];
                // The payload is the file index in host byte order followed by a zero byte, 3
                // bytes in all.
                byte[] start = BitConverter.GetBytes(arg);
                rx_buffer[0] = start[0];
                rx_buffer[1] = start[1];
                rx_buffer[2] = 0;
                this.transmitMessage(Muse_HW.Command.Download_File, 3, rx_buffer, false);
                uint rx_length = this.receiveMessage(rx_buffer);
                if (rx_length > 0)
                {
                    // The size is the 32-bit value at byte 6; apart from the frame checks in
                    // receiveMessage, the echo and status bytes are not examined here.
                    file_dimension = (int)BitConverter.ToUInt32(rx_buffer, 6);
                    // A size of 0 starts nothing and returns false.
                    if (file_dimension > 0)
                    {
                        current_readout_file_index = arg;
                        acqLog = true;
                        current_file = arg;
                        ack_ko_attempts = 0;
                        received_bytes = 0;
                        // Only the first two bytes, Download_File and 0, are sent; this ack starts
                        // the transfer, and the timer then waits for the first page.
                        byte[] ack_ok = new byte[5] { (byte)Muse_HW.Command.Download_File, 0x00, 0x00, 0x01, 0x00 };
                        transmitMessage(Muse_HW.Command.Host_Ack, 2, ack_ok, false);
                        spTimer_.Start();
                        return true;
                    }
                }
            }


            return false;

        }

        /// <summary>
        /// Sends a firmware image to the bootloader in 128-byte packets, each acknowledged before
        /// the next; packetUploaded reports the percentage sent, or false when a packet is refused.
        /// </summary>
        public bool uploadFirmware(byte[] image)
        {
            // A 300-byte image goes out as 128, 128 and 44 bytes, and integer division reports 42,
            // 85 and 100 percent.
            for (int offset = 0; offset < image.Length; offset += 128)
            {
                emptyBuffer();
                byte[] packet = new byte[Math.Min(128, image.Length - offset)];
                Buffer.BlockCopy(image, offset, packet, 0, packet.Length);
                this.transmitMessage(Muse_HW.Command.Upload_Firmware, (byte)packet.Length, packet, false);

                byte[] rx_buffer = new byte[20];
                uint rx_length = this.receiveMessage(rx_buffer);
                // Accepted means Upload_Firmware echoed without the read flag, with zero in bytes
                // 2 and 5; the first refusal stops the upload.
                bool accepted = rx_length > 0 && rx_buffer[2] == 0 && rx_buffer[4] == (byte)Muse_HW.Command.Upload_Firmware && rx_buffer[5] == 0;
                if (packetUploaded != null)
                    packetUploaded(this, (offset + packet.Length) * 100 / image.Length, accepted);
                if (!accepted)
                    return false;
            }
            return true;
        }

        public int getFS()
        {
            return 0;
        }
        public bool setFS(byte fs)
        {
            return false;
        }
        public bool setBtnLog(byte mode, byte freq)
        {
            return false;
        }
        
        public int[] getBtnLog()
        {
            return new int[2];
        }



        /// <summary>
        /// Frame layout: '?', '!', the command byte (with 0x80 set for reads), the payload length,
        /// the first payloadLen bytes of payload, then '!', '?'. A 2-byte payload makes an 8-byte
        /// frame, and payload must hold at least payloadLen bytes.
        /// </summary>
        void transmitMessage(Muse_HW.Command cmd, byte payloadLen, byte[] payload, bool read)
        {
            byte[] tx_buffer = new byte[payloadLen + 6];

            tx_buffer[0] = (int)'?';
            tx_buffer[1] = (int)'!';
            tx_buffer[2] = (byte)cmd;
            if (read)
                tx_buffer[2] |= (byte)0x80;
            tx_buffer[3] = payloadLen;
            Buffer.BlockCopy(payload, 0, tx_buffer, 4, payloadLen);
            tx_buffer[payloadLen + 4] = (int)'!';
            tx_buffer[payloadLen + 5] = (int)'?';
            comPort.Write(tx_buffer, 0, payloadLen + 6);

            return;
        }
        /// <summary>
        /// Busy-waits up to 3 s for the first byte, then reads on until the frame is as long as its
        /// length byte says, or the 3 s are over. Returns the payload length, so a valid reply
        /// with an empty payload also looks like failure.
        /// </summary>
        uint receiveMessage(byte[] payload)
        {
            DateTime initial = DateTime.Now;
            TimeSpan duration;
            do
            {
                if (comPort.BytesToRead > 0)
                    break;
                duration = DateTime.Now - initial;
            }
            while (duration.TotalMilliseconds < 3000);

            duration = DateTime.Now - initial;

            if (duration.TotalMilliseconds < 3000)
            {
                int rx_length = 0;
                do
                    rx_length += comPort.Read(payload, rx_length, Math.Min(comPort.BytesToRead, payload.Length - rx_length));
                while ((rx_length < 4 || rx_length < payload[3] + 6) && rx_length < payload.Length && (DateTime.Now - initial).TotalMilliseconds < 3000);
                if (rx_length >= 6 && payload[0] == (int)'?' && payload[1] == (int)'!' && payload[rx_length - 2] == (int)'!' && payload[rx_length - 1] == (int)'?')
                {
                    // The frame must be exactly length byte + 6 bytes, so extra bytes read along
                    // with it, such as part of a following frame, make it fail.
                    if (rx_length == (payload[3] + 6))
                        return payload[3];
                }
            }
            return 0;
        }



        /// <summary>
        /// Casts the current file's raw mode mask to the enum.
        /// </summary>
        public Muse_HW.Acquisition_Type getLogMode()
        {
            return (Muse_HW.Acquisition_Type)log_mode_list[current_file];
        }
        /// <summary>
        /// The stored frequency code times 25: code 4 gives 100.
        /// </summary>
        public int getLogFreq()
        {
            return log_freq_list[current_file] * 25;
        }
        /// <summary>
        /// Returns the current file's scale strings in the order gyro, axl, magn, hdr_axl, the
        /// order AcquisitionStamped.fs keeps.
        /// </summary>
        public List<String> getCurrentFS()
        {
            List<String> current_fs = new List<String>();
            current_fs.Add(this.gyro_fs_list_str[current_file]);
            current_fs.Add(this.axl_fs_list_str[current_file]);
            current_fs.Add(this.magn_fs_list_str[current_file]);
            current_fs.Add(this.hdr_axl_fs_list_str[current_file]);
            return current_fs;
        }
        /// <summary>
        /// The current file's 24-bit mode mask, as stored by getMemoryStatus.
        /// </summary>
        public uint getCurrentFileMode()
        {
            return log_mode_list[current_file];
        }
    }
}
