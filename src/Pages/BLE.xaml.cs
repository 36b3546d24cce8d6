/*
 * Drives a Muse device over Bluetooth LE from a WPF window. Scanning lists the named devices;
 * connecting builds a BLENode from the device's third GATT service and asks for the user
 * configuration; after that, each button encodes a Muse_Utils command and hands it to Send.
 * Replies are handled in BLENode, which clears the static logUpdate and readFile flags and uses
 * the public fields here. A file download sets readFile, sends the file info and first page
 * requests, waits until BLENode clears the flag, then writes the shared acquisitionList to a
 * tab-separated file. Calibration and firmware update likewise prepare state on the node or in
 * fsBytes_ before their first command is sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using _talravo.Muse;

namespace MuseV3Viewer
{
    public partial class BLE : Window
    {
        /// <summary>
        /// Set while a memory status request should refresh the file list instead of the memory
        /// label; BLENode clears it once every file is listed.
        /// </summary>
        public static bool logUpdate = false;
        /// <summary>
        /// Set while a file is downloaded; BLENode clears it after the last page.
        /// </summary>
        public static bool readFile = false;

        // User configuration, read from the device on connect: true means the next click turns
        // the feature on.
        public bool enable_standby;
        public bool set_circular;
        // The setting that the last user configuration request changes.
        public bool standby_changed;
        public bool memory_changed;

        // Firmware image sent by BLENode on the firmware update reply.
        public byte[] fsBytes_;
        /// <summary>
        /// Length of fsBytes_, the byte count that goes in the firmware update start request.
        /// </summary>
        public int fsBytesLength_;

        /// <summary>
        /// Null while no device is connected. Send, the calibration buttons and the download check
        /// it before use, and BtnConnect_Click refuses a second connection while it is set.
        /// </summary>
        private BLENode node;

        public BLE()
        {
            InitializeComponent();
            // Publishes this window as PagesGateway.BlePg, the shared handle through which other
            // code reaches it.
            PagesGateway.BlePg = this;
        }

        /// <summary>
        /// Information on the picked file; cleared when the memory is erased.
        /// </summary>
        public string FileInfo
        {
            get { return LblCurrentFileInfo.Text; }
            set { LblCurrentFileInfo.Text = value; }
        }

        #region Window Style

        private void ButtonFechar_Click(object sender, RoutedEventArgs e)
        {
            // Shuts the whole application down, not just this window.
            Application.Current.Shutdown();
        }

        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            switch (this.WindowState)
            {
                case WindowState.Normal:
                    this.WindowState = WindowState.Maximized;
                    break;
                case WindowState.Maximized:
                    this.WindowState = WindowState.Normal;
                    break;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void GridBarraTitulo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        #endregion

        private void Usb_Click(object sender, MouseButtonEventArgs e)
        {
            // Releases the BLE device before the USB window takes over; the new window takes this
            // one's maximized, normal or minimized state.
            Disconnect();

            USB usb = new USB();
            usb.Show();
            usb.WindowState = this.WindowState;

            Close();
        }

        /// <summary>
        /// Callers do not wait for the write to finish. With no node, nothing is sent and the
        /// status line says so.
        /// </summary>
        private async void Send(byte[] message)
        {
            if (node != null)
                await node.SendMessage(message);
            else
                MessageBox.Text = "No device connected.";
        }

        #region Connection

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Text = "Scanning...";
            // Both pairing states are queried so that paired and unpaired devices both appear.
            // Unpaired ones are listed first, and entries with an empty name are dropped.
            var unpaired = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(false));
            var paired = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            listBoxDevices.ItemsSource = unpaired.Concat(paired).Where(d => d.Name != "").ToList();
            MessageBox.Text = listBoxDevices.Items.Count + " devices found.";
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            DeviceInformation info = listBoxDevices.SelectedItem as DeviceInformation;
            // Does nothing with no selection or while a node exists, so switching devices takes a
            // disconnect first.
            if (info == null || node != null)
                return;
            MessageBox.Text = "Connecting to " + info.Name;

            BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(info.Id);
            // Services are read uncached, so the list comes from the device rather than a stored
            // copy.
            GattDeviceServicesResult result = device == null ? null : await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            // Fewer than three services fails the connection, because the characteristics come
            // from the third one; the device is disposed so it is not left open.
            if (result == null || result.Status != GattCommunicationStatus.Success || result.Services.Count < 3)
            {
                device?.Dispose();
                MessageBox.Text = "Connection to " + info.Name + " failed.";
                return;
            }
            var services = new ObservableCollection<BluetoothLEAttributeDisplay>(result.Services.Select(s => new BluetoothLEAttributeDisplay(s)));
            var characteristics = await BLENode.GetCharacteristics(services[2].service);
            node = new BLENode(device, services, characteristics);
            CmdOutputBox.DataContext = node;
            MessageBox.Text = "Connected to " + info.Name;
            // Reading the user configuration at once fills enable_standby and set_circular before
            // either toggle button is used.
            Send(Muse_Utils.Cmd_Get(Muse_Utils.Muse_CommandList.CMD_SET_USER_CFG));
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
            // Every status label goes back to the placeholder and the file list empties, whether
            // or not a device was connected.
            foreach (TextBlock label in new[] { LblCurrentState, LblBatteryCharge, LblBatteryVoltage, LblFirmwareVersion, LblDeviceId,
                LblDateTime, LblCurrentBLEName, LblMemoryControl, LblCurrentFileInfo, LblGetLogMode, Lbl6DOFFS, LblThresholdsOutput, LblRead })
                label.Text = "---";
            comboBoxBleFile.Items.Clear();
            MessageBox.Text = "Disconnected.";
        }

        private void Disconnect()
        {
            if (node != null)
            {
                // Disposing the BluetoothLEDevice closes the link, and clearing DataContext
                // detaches the command output box from the dropped node.
                node.BLEDevice.Dispose();
                node = null;
                CmdOutputBox.DataContext = null;
            }
        }

        #endregion

        #region Device information and settings

        /// <summary>
        /// A plain read of the command named in the button's Tag.
        /// </summary>
        private void BtnGet_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold the exact name of a Muse_CommandList member; Enum.Parse throws on
            // any other text.
            Send(Muse_Utils.Cmd_Get(Enum.Parse<Muse_Utils.Muse_CommandList>((string)((Button)sender).Tag)));
        }

        private void BtnSetBleName_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_SetBleName(TxtBleName.Text));
        }

        private void BtnSetFullScales_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_SetFullScales(CBGyrFS.SelectedIndex, CBAxlFS.SelectedIndex, CBMagFS.SelectedIndex, CBHdrFS.SelectedIndex));
        }

        /// <summary>
        /// The fields ticked in the mode panel.
        /// </summary>
        private uint SelectedMode()
        {
            // Each ticked box ORs in its Tag parsed as a number. Boxes tagged 1 and 2 give mode 3,
            // and none ticked gives 0.
            uint mode = 0;
            foreach (CheckBox box in PanelMode.Children.OfType<CheckBox>())
                if (box.IsChecked == true)
                    mode |= uint.Parse((string)box.Tag);
            return mode;
        }

        private byte SelectedFrequency()
        {
            // The selected item's Tag is the frequency code sent to the device, parsed as a byte.
            return byte.Parse((string)((ComboBoxItem)CBFrequency.SelectedItem).Tag);
        }

        private void BtnSetLogMode_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_SetLogMode(SelectedMode(), SelectedFrequency()));
        }

        private void BtnStandby_Click(object sender, RoutedEventArgs e)
        {
            // Sends enable_standby as the new standby value together with !set_circular, which is
            // the circular setting already in force, so only standby changes. The changed flags
            // tell the reply which field to flip.
            standby_changed = true;
            memory_changed = false;
            Send(Muse_Utils.Cmd_SetUserConfiguration(enable_standby, !set_circular));
        }

        private void BtnMemoryBuffer_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of the standby button: !enable_standby repeats the standby setting in force,
            // and set_circular applies the toggle.
            memory_changed = true;
            standby_changed = false;
            Send(Muse_Utils.Cmd_SetUserConfiguration(!enable_standby, set_circular));
        }

        private void BtnSetThresholds_Click(object sender, RoutedEventArgs e)
        {
            float threshold1, threshold2;
            // Both boxes must parse as floats in the current culture, or nothing is sent.
            if (float.TryParse(TxtThreshold1.Text, out threshold1) && float.TryParse(TxtThreshold2.Text, out threshold2))
                Send(Muse_Utils.Cmd_SetThresholds(threshold1, threshold2));
            else
                MessageBox.Text = "Thresholds must be numbers.";
        }

        #endregion

        #region Memory

        private void BtnMemoryStatus_Click(object sender, RoutedEventArgs e)
        {
            // With logUpdate false, the memory status reply goes to the memory label rather than
            // to the file list.
            logUpdate = false;
            Send(Muse_Utils.Cmd_Get(Muse_Utils.Muse_CommandList.CMD_MEMORY_STATUS));
        }

        private void BtnRefreshFiles_Click(object sender, RoutedEventArgs e)
        {
            // With logUpdate true, the same request rebuilds the file list instead.
            logUpdate = true;
            Send(Muse_Utils.Cmd_Get(Muse_Utils.Muse_CommandList.CMD_MEMORY_STATUS));
        }

        private void ComboBoxBleFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Info is requested only for a user pick. Changes made while the list is rebuilt or a
            // file downloads send nothing, and the SelectedIndex of -1 left by Clear is ignored.
            if (comboBoxBleFile.SelectedIndex >= 0 && !logUpdate && !readFile)
                Send(Muse_Utils.Cmd_MemoryFileInfo(comboBoxBleFile.SelectedIndex));
        }

        private void BtnEraseMemory_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_EraseMemory());
        }

        private async void BtnDownloadFile_Click(object sender, RoutedEventArgs e)
        {
            int index = comboBoxBleFile.SelectedIndex;
            // Returns at once when there is no device, no file is picked, or a download is already
            // running.
            if (node == null || index < 0 || readFile)
                return;
            // The entry text is read before the wait, so the saved file is named after the file
            // that was requested.
            string entry = comboBoxBleFile.SelectedItem.ToString();

            // The file info reply sets the mode and full scales that the page decode uses.
            readFile = true;
            // acquisitionList is static and shared, so samples from an earlier download are
            // dropped before the new pages arrive.
            BLENode.acquisitionList.Clear();
            await node.SendMessage(Muse_Utils.Cmd_MemoryFileInfo(index));
            await node.SendMessage(Muse_Utils.Cmd_MemoryFileDownload(index, 1));
            // Polls every 100 ms until BLENode clears readFile after the last page; each delay is
            // awaited, so the window keeps responding between checks.
            while (readFile)
                await Task.Delay(100);

            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // A cancelled dialog or an empty path writes nothing.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && folderBrowserDialog.SelectedPath != "")
                storeData(folderBrowserDialog.SelectedPath + "\\", entry);
            else
                MessageBox.Text = "Operation cancelled.";
        }

        /// <summary>
        /// Columns of each field, in the order the USB window writes them.
        /// </summary>
        private static readonly (uint bit, string header, Func<Muse_Data, string> values)[] FILE_COLUMNS =
        {
            ((uint)Muse_Utils.DataType.DATA_TYPE_GYR, "Gyr.X\tGyr.Y\tGyr.Z", d => d.getGyroString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_AXL, "Axl.X\tAxl.Y\tAxl.Z", d => d.getAXLString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_MAG, "Mag.X\tMag.Y\tMag.Z", d => d.getMagnString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_HDR, "HDR.X\tHDR.Y\tHDR.Z", d => d.getHDRAXLString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_QUA, "q.w\tq.i\tq.j\tq.k", d => d.getOrientationString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_ENC, "ENC.x\tENC.y\tENC.z", d => d.getENCString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_TH, "TEMP\tRH", d => d.getTHString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_TP, "TEMP\tPressure", d => d.getTPString()),
            ((uint)Muse_Utils.DataType.DATA_TYPE_RANGE, "Lum VIS\tLum IR\tRange", d => d.getRangeString())
        };

        /// <summary>
        /// Writes the downloaded samples as tab-separated text, with the header of the USB window's
        /// files, in a file named from the combo entry.
        /// </summary>
        private void storeData(string path, string entry)
        {
            // Slashes become dashes and colons are removed, so an entry "a/b c:d" is saved as "a-b
            // cd.bin".
            string fileName = path + (entry.Replace("/", "-") + ".bin").Replace(":", "");
            // An existing file is overwritten unless the user answers No, which returns without
            // writing.
            if (File.Exists(fileName) && System.Windows.Forms.MessageBox.Show("The file already exists. Overwrite it?", "File already exists",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
                return;
            try
            {
                using (StreamWriter file = new StreamWriter(fileName))
                {
                    // Each information row is padded with tabs to nine tab-separated cells.
                    file.WriteLine("Information\t\t\t\t\t\t\t\t");
                    // fileTimestamp, modeStr, freqStr and full_scales on the node come from the
                    // file info reply requested before the download.
                    file.WriteLine("Date\t" + node.fileTimestamp.ToString("dd/MM/yyyy") + "\t\t\t\t\t\t\t");
                    file.WriteLine("Time\t" + node.fileTimestamp.ToString("HH:mm:ss") + "\t\t\t\t\t\t\t");
                    file.WriteLine("Firmware Version\t" + LblFirmwareVersion.Text + "\t\t\t\t\t\t\t");
                    file.WriteLine("Mode\t" + node.modeStr + "\t\t\t\t\t\t\t");
                    file.WriteLine("Sampling frequency [Hz]\t" + node.freqStr + "\t\t\t\t\t\t\t");
                    file.WriteLine("Gyr FS:\t" + node.full_scales.gyr_fsStr + ";\tAxl FS: " + node.full_scales.axl_fsStr + ";\tMag FS: "
                        + node.full_scales.mag_fsStr + ";\tHdr FS: " + node.full_scales.hdr_fsStr + "\t\t\t\t\t\t\t");
                    // Only fields whose bit is set in acqMode get columns, in FILE_COLUMNS order.
                    // With GYR and AXL set, a row reads: timestamp, three gyroscope values, three
                    // accelerometer values.
                    var columns = FILE_COLUMNS.Where(c => (node.acqMode & c.bit) > 0).ToList();
                    // The SCS bit decides whether the timestamp column is labelled as device time
                    // or PC time.
                    file.WriteLine(((node.acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_SCS) > 0 ? "Timestamp [ms][dev]" : "Timestamp [ms][pc]") + string.Concat(columns.Select(c => "\t" + c.header)));
                    foreach (Muse_Data data in BLENode.acquisitionList)
                        file.WriteLine((data.getTimestampString() + string.Concat(columns.Select(c => "\t" + c.values(data)))).Replace(',', '.'));
                }
                MessageBox.Text = "File " + fileName + " saved.";
            }
            catch (IOException)
            {
                // An IOException, such as the file being open in another program, is shown as a
                // warning, and the status line is left as it was.
                System.Windows.Forms.MessageBox.Show("File in use. Please close it.", "File in use", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Stream and calibration

        private byte[] StreamParameters(uint mode)
        {
            // Packs the mode into the low 24 bits and the frequency code into the top byte. Mode
            // 0x3 at code 4 gives 0x04000003, sent as bytes 03 00 00 04 on a little-endian
            // machine.
            return BitConverter.GetBytes(mode | ((uint)SelectedFrequency() << 24));
        }

        private void BtnStartStream_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_STREAMING, StreamParameters(SelectedMode())));
        }

        private void BtnStopStream_Click(object sender, RoutedEventArgs e)
        {
            Send(Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_IDLE, null));
        }

        private void BtnStartCalibration_Click(object sender, RoutedEventArgs e)
        {
            if (node == null)
                return;
            // Resets the running sums and count before streaming starts, so the mean covers this
            // run only; only the accelerometer is streamed.
            node.cCalibrationType = Calibration_Type.calTypeCustom;
            node.sumX = node.sumY = node.sumZ = 0;
            node.itCounter = 0;
            node.calibrationStreamEnabled = true;
            Send(Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_STREAMING, StreamParameters((uint)Muse_Utils.DataType.DATA_TYPE_AXL)));
        }

        private void BtnStopCalibration_Click(object sender, RoutedEventArgs e)
        {
            if (node == null)
                return;
            Send(Muse_Utils.Cmd_SetState(Muse_HW.SystemState.STATE_IDLE, null));
            // Streaming stops first, then accumulation is disabled; each mean is its sum divided
            // by itCounter as BLENode left them.
            node.calibrationStreamEnabled = false;
            LblCalibrationMean.Text = "Accelerometer mean [mg]: X " + node.sumX / node.itCounter + "; Y " + node.sumY / node.itCounter + "; Z " + node.sumZ / node.itCounter;
        }

        private void BtnDownloadCalibration_Click(object sender, RoutedEventArgs e)
        {
            if (node == null)
                return;
            // A fresh 12-value buffer and calibColCounter 1 set up BLENode to collect the matrix.
            // The first request asks for index 0 of the matrix picked in the combo.
            node.calibResult = new float[12];
            node.calibColCounter = 1;
            node.enableDownloadCalibration = true;
            Send(Muse_Utils.Cmd_GetCalibrationMatrix((byte)CBCalibMatrix.SelectedIndex, 0));
        }

        /// <summary>
        /// Reads a Calibration.txt as BLENode writes it: three rows of four numbers.
        /// </summary>
        private void BtnUploadCalibration_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Text files|*.txt";
            if (node == null || openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // Blank lines are skipped. The first three remaining rows must each hold at least four
            // whitespace-separated numbers in the current culture, or parsing throws.
            string[] rows = File.ReadAllLines(openFileDialog.FileName).Where(l => l.Trim() != "").ToArray();
            float[] matrix = new float[12];
            for (int r = 0; r < 3; r++)
            {
                string[] values = rows[r].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int c = 0; c < 4; c++)
                    matrix[r + c * 3] = float.Parse(values[c]);
            }
            // The matrix, counter and upload flag are set on the node before the first request,
            // which carries the whole matrix.
            node.calibResult = matrix;
            node.calibColCounter = 1;
            node.enableUploadCalibration = true;
            Send(Muse_Utils.Cmd_SetCalibrationMatrix((byte)CBCalibMatrix.SelectedIndex, 0, matrix));
        }

        #endregion

        #region Firmware update

        private void BtnBrowseFirmware_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Binary files|*.bin";
            openFileDialog.Title = "Select a binary file";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The image stays in fsBytes_ until another file is picked; BLENode sends it on
                // the firmware update reply.
                fsBytes_ = File.ReadAllBytes(openFileDialog.FileName);
                fsBytesLength_ = fsBytes_.Length;
                LblFirmwareFile.Text = openFileDialog.FileName + " (" + fsBytesLength_ + " bytes)";
            }
        }

        private void BtnStartFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Only the length goes in the start request, and nothing is sent until a file has been
            // browsed.
            if (fsBytes_ != null)
                Send(Muse_Utils.Cmd_StartFirmwareUpdate(fsBytesLength_));
        }

        #endregion
    }
}
