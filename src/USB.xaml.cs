/*
 * A WPF window that finds nodes attached as serial COM ports through WMI, opens one as a USBNode
 * and drives it: it reads state, battery, memory, firmware, ID and date, uploads a firmware image,
 * erases memory and downloads logged files. The connection field is the shared state. Every button
 * handler checks it for null. Connect sets it and subscribes to its packetUploaded and
 * newLogSample events, and Disconnect, switching to BLE or starting the application close it and
 * clear it. Downloads start with readFile, report through newLogSample to updateFileDownload, and
 * at 100 % reach writeAcquisition, which asks for a folder and has storeData write each tempQueue
 * entry as a tab-separated file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using _talravo.Muse;

namespace MuseV3Viewer
{
    public partial class USB : Window
    {
        /// <summary>
        /// Set from fw[1] by the firmware readouts and written into each saved file's header; it
        /// stays null until one of them has run.
        /// </summary>
        private string fw_version;
        /// <summary>
        /// Filled from getID by updateStatus.
        /// </summary>
        private string device_id = "";
        /// <summary>
        /// COM name taken from cmbDev at Connect; it is passed to USBNode and shown in status text.
        /// </summary>
        private string selectedCOMPort;
        /// <summary>
        /// True during a read-all download. It switches updateFileDownload to combined progress and
        /// makes storeData select combo entries by queue position; storeData and writeAcquisition
        /// clear it.
        /// </summary>
        private bool read_all = false;
        /// <summary>
        /// Index of the file being read in a read-all download; when the loop ends it equals the
        /// file count.
        /// </summary>
        private ushort currentFileIndex = 0;

        /// <summary>
        /// Firmware image chosen with Browse; it stays open until another choice replaces it and is
        /// read in full at upload.
        /// </summary>
        private FileStream fs;
        
        /// <summary>
        /// The open node, or null when nothing is connected.
        /// </summary>
        private USBNode connection;

        public USB()
        {
            InitializeComponent();
            // Binding paths in the XAML resolve against this window itself.
            DataContext = this;

            // Fills the port list at startup so Connect works without a manual refresh.
            UpdateDevicesList();
        }

        #region Window Style

        private void ButtonFechar_Click(object sender, RoutedEventArgs e)
        {
            // Closing from this button ends the whole application, not only this window.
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
            // Lets the custom title bar drag the window; WPF's DragMove requires the left mouse
            // button to be down.
            DragMove();
        }
        #endregion

        /// <summary>
        /// Closes the serial node first so the port is freed, opens the BLE window in this window's
        /// state, then closes this one.
        /// </summary>
        private void Ble_Click(object sender, MouseButtonEventArgs e)
        {
            if (attemptToShutDown())
                lblStatus.Text = selectedCOMPort + " closed.";


            BLE ble = new BLE();
            ble.Show();
            ble.WindowState = this.WindowState;

            Close();
        }

        /// <summary>
        /// Queries WMI for Plug and Play entities whose DeviceID contains VID_0483&amp;PID_5740 and
        /// keeps the COM name of each. Any failure of the query leaves the list empty instead of
        /// raising.
        /// </summary>
        private void UpdateDevicesList()
        {
            List<string> availablePorts = new List<string>();

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        @"root\CIMV2",
                         "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID like '%VID_0483&PID_5740%'"))
                {
                    // Get list of live device instances which are already connected
                    foreach (ManagementObject connectedDevice in searcher.Get())
                    {
                        var deviceName = connectedDevice["Name"].ToString();
                        if (deviceName.Contains("COM"))
                        {
                            // Splitting into at most three parts on '(' or ')' gives the text
                            // inside the first parentheses: "USB Serial Device (COM5)" yields
                            // "COM5".
                            deviceName = deviceName.Split(new[] { '(', ')' }, 3)[1];
                            availablePorts.Add(deviceName);
                        }
                    }
                }
            }
            catch (Exception e){}

            // This is a string sort, so "COM10" comes before "COM2".
            availablePorts.Sort();
            cmbDev.ItemsSource = new System.Windows.Forms.BindingSource(availablePorts, null);
            // Index -1 means no port is chosen, and Connect then does nothing.
            cmbDev.SelectedIndex = -1;
        }

        /// <summary>
        /// The node is accepted only if it reports Configuration or Sleep; in any other state only
        /// the error text is shown, and connection and the subscriptions set up above stay in
        /// place.
        /// </summary>
        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (cmbDev.SelectedIndex != -1)
            {
                selectedCOMPort = cmbDev.SelectedItem.ToString();
                lblStatus.Text = "Initializing " + selectedCOMPort;

                if (attemptToConnect())
                {
                    Muse_HW.SystemState currentState = (Muse_HW.SystemState)connection.getState();
                    // The subscriptions belong to this node object; each Connect creates a new
                    // node, so they are attached again.
                    connection.packetUploaded += updatePacketUpload;
                    connection.newLogSample += updateFileDownload;

                    if (currentState == Muse_HW.SystemState.Configuration || currentState == Muse_HW.SystemState.Sleep)
                        updateStatus();
                    else
                        lblStatus.Text = "Error! Please set the system in configuration state and restart the application!";
                }
            }
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // attemptToShutDown returns true in every case, so the "closed." text appears even
            // when no node was open.
            if (attemptToShutDown())
                lblStatus.Text = selectedCOMPort + " closed.";
            LblCurrentState.Text = "---";
            LblBatteryCharge.Text = "---";
            LblMemory.Text = "---";
            LblFirmwareVersion.Text = "---";
            LblDeviceId.Text = "---";
            LblDateTime.Text = "---";
        }

        /// <summary>
        /// Does nothing until a Connect has succeeded, nor after Disconnect.
        /// </summary>
        private void BtnGetState_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
                LblCurrentState.Text = Muse_Utils.GetDeviceStateString(connection.getState());
        }

        private void BtnGetBatteryCharge_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
                LblBatteryCharge.Text = $"{connection.getBatteryCharge()} %";
        }

        private void BtnGetMemory_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
                LblMemory.Text = $"{connection.getMemoryStatus()} %";
        }

        private void BtnGetFirmwareVersion_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
            {
                // Index 0 holds header text and index 1 the version, which is kept in fw_version
                // for the headers of saved files.
                string[] fw = connection.getFW();
                var headerInfo = fw[0];
                fw_version = fw[1];
                LblFirmwareVersion.Text = headerInfo + " " + fw_version;
            }
        }

        private void BtnGetDeviceId_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
                LblDeviceId.Text = connection.getID();
        }

        private void BtnGetDateTime_Click(object sender, RoutedEventArgs e)
        {
            if (connection != null)
                LblDateTime.Text = connection.getDate().ToString();
        }

        private bool attemptToConnect()
        {
            try
            {
                // If the constructor throws, connection keeps whatever value it had before and the
                // method returns false.
                connection = new USBNode(selectedCOMPort);
                return true;
            }
            catch (Exception e)
            {
                showWarningDialog();
                return false;
            }
        }

        private bool attemptToShutDown()
        {
            // Closing and clearing connection makes every later handler see no node until Connect
            // runs again.
            lblStatus.Text = "Shutting down selected device";

            // The node is closed and cleared, so later handlers find no connection.
            if (connection != null) {
                connection.closeConnection();
                connection = null;
            }

            return true;
        }

        private void showWarningDialog()
        {
            lblStatus.Text = "Error! Problems while opening COM port.";
        }

        /// <summary>
        /// Handler for packetUploaded, where value is progress and state false means failure: a
        /// value of 42 shows "Firmware upload: 42", and 100 or more reports success.
        /// </summary>
        private void updatePacketUpload(object sender, int value, bool state)
        {
            if (state)
            {
                if (value >= 100)
                    lblStatus.Text = "Firmware uploaded successfully!";
                else
                    lblStatus.Text = "Firmware upload: " + value.ToString();
            }
            else
                lblStatus.Text = "Firmware upload error!";
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

            openFileDialog.Filter = "Binary files|*.bin";
            openFileDialog.Title = "Select a binary file";

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only the last chosen file is kept: the stream from an earlier choice is closed
                // before the new one is opened read-only.
                fs?.Close();
                fs = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
            }
        }

        /// <summary>
        /// Puts the node in its bootloader and sends the .bin chosen with Browse; progress reaches
        /// updatePacketUpload through packetUploaded.
        /// </summary>
        private void BtnUploadFirmware_Click(object sender, RoutedEventArgs e)
        {
            if ((connection != null) && (fs != null))
            {
                // The whole file is read into memory from position 0, so repeated uploads send the
                // full image; ReadExactly throws if the stream ends early.
                byte[] image = new byte[fs.Length];
                fs.Position = 0;
                fs.ReadExactly(image);
                // A refused bootloader entry shows the same text as a failed upload.
                if (connection.startBootLoader())
                    connection.uploadFirmware(image);
                else
                    lblStatus.Text = "Firmware upload error!";
            }
        }

        /// <summary>
        /// Tells the node to run its application and waits half a second before closing the port.
        /// It then clears connection and the port selection, so the device must be picked and
        /// connected again.
        /// </summary>
        private void buttonStartApp_Click(object sender, EventArgs e)
        {
            if (connection != null)
            {
                connection.startApplication();
                Thread.Sleep(500);

                connection.closeConnection();
                lblStatus.Text = "Shutting down selected device";

                connection.closeConnection();
                connection = null;
                cmbDev.SelectedIndex = -1;
                lblStatus.Text = "Ready";
            }
        }

        /// <summary>
        /// Has the EventHandler signature, so the full status readout can be attached to an event.
        /// </summary>
        private void errorReadout(object sender, EventArgs e)
        {
            updateStatus();
        }

        /// <summary>
        /// Reads every node value in one pass on the calling thread, with 100 ms pauses after the
        /// first three queries, so the window cannot repaint until it finishes. It also binds
        /// comboBoxFile to file_list, the list that downloads and storeData index by position.
        /// </summary>
        public void updateStatus()
        {
            if (connection != null)
            {
                LblCurrentState.Text = Muse_Utils.GetDeviceStateString(connection.getState());
                Thread.Sleep(100);
                LblBatteryCharge.Text = $"{connection.getBatteryCharge()} %";
                Thread.Sleep(100);
                int memStatus = connection.getMemoryStatus();
                LblMemory.Text = $"{memStatus} %";
                Thread.Sleep(100);
                // A reading of 100 is taken as erased memory. Setting ItemsSource to null first
                // makes the next assignment a real change even when file_list is the same object,
                // so the combo box reloads its items.
                if (memStatus == 100) // memory has been erased
                    if (comboBoxFile.Items.Count > 0) // just in case
                        comboBoxFile.ItemsSource = null;
                comboBoxFile.ItemsSource = connection.file_list;
                string[] fw = connection.getFW();
                var headerInfo = fw[0];
                fw_version = fw[1];
                LblFirmwareVersion.Text = headerInfo + " " + fw_version;
                device_id = connection.getID();
                LblDeviceId.Text = device_id;
                LblDateTime.Text = connection.getDate().ToString();
                lblStatus.Text = "Ready.";

            }
        }

        /// <summary>
        /// Handler for newLogSample, which passes the progress of the current file. Values of 100
        /// or more report completion and open the save flow, values from 1 to 99 update the
        /// progress text, and 0 or negative values are ignored.
        /// </summary>
        private async void updateFileDownload(object sender, int value)
        {
            if (read_all && connection.file_list.Count != 0)
            {
                // In read-all mode progress is scaled over all files with integer division: with 4
                // files, 100 % on index 1 gives 100*2/4 = 50, so only the last file reaches 100.
                value = (value * (currentFileIndex + 1)) / (connection.file_list.Count);
                if (value >= 100)
                {
                    // Runs once the read-all loop has returned and freed the UI thread, so
                    // currentFileIndex is then the file count: finishing 3 files reads "3/3".
                    await Dispatcher.InvokeAsync(() => lblStatus.Text = "File " + currentFileIndex.ToString() + "/" + connection.file_list.Count.ToString() + " downloaded.");
                    // Dispatcher calls run these on the window's thread, where labels and dialogs
                    // must be touched.
                    await Dispatcher.InvokeAsync(() => writeAcquisition());
                }
                else if ((value <= 100) && (value > 0))
                    await Dispatcher.InvokeAsync(() => lblStatus.Text = "File " + currentFileIndex.ToString() + "/" + connection.file_list.Count.ToString() + " download: " + value.ToString() + " %");
            }
            else
            {
                if (value >= 100)
                {
                    await Dispatcher.InvokeAsync(() => lblStatus.Text = "File downloaded.");
                    // BeginInvoke only queues the save and is not awaited, so this handler returns
                    // before the folder dialog opens.
                    Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => writeAcquisition()));
                }
                else if ((value <= 100) && (value > 0))
                    await Dispatcher.InvokeAsync(() => lblStatus.Text = "File download: " + value.ToString() + " %");
            }
        }

        private void BtnEraseDevice_Click(object sender, EventArgs e)
        {
            // With no node open and with a failed erase alike, the same error text is shown.
            if ((connection != null) && (connection.eraseMemory(1)))
                lblStatus.Text = "Memory erased correctly";
            else
                lblStatus.Text = "Problem during memory erase!";
        }

        /// <summary>
        /// Reads the selected file unless a log acquisition is already running. The data and the
        /// save prompt arrive later through newLogSample.
        /// </summary>
        private void BtnFileToLocal_Click(object sender, EventArgs e)
        {
            if (connection != null)
            {
                if (!connection.acqLog)
                {
                    // tempQueue is emptied so that storeData writes only this download.
                    connection.tempQueue.Clear();
                    // With nothing selected, index -1 becomes 65535 in the ushort cast.
                    if (!connection.readFile((ushort)comboBoxFile.SelectedIndex))
                        System.Windows.Forms.MessageBox.Show("File too short!", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reads every listed file in order on the UI thread and waits for acqLog to turn false
        /// after each readFile before moving on. The selection follows currentFileIndex so that
        /// progress text and storeData can match queue entries to files.
        /// </summary>
        private void BtnAllToLocal_Click(object sender, EventArgs e)
        {
            if (connection != null)
            {
                if ((!connection.acqLog) && (connection.file_list.Count != 0))
                {
                    read_all = true;
                    connection.tempQueue.Clear();
                    currentFileIndex = 0;
                    while (currentFileIndex < connection.file_list.Count)
                    {
                        comboBoxFile.SelectedIndex = currentFileIndex;
                        if (!connection.readFile((ushort)comboBoxFile.SelectedIndex))
                            System.Windows.Forms.MessageBox.Show("File too short!", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        while (connection.acqLog);
                        currentFileIndex++;
                    }

                }
            }
        }

        /// <summary>
        /// Writes each tempQueue entry to its own file under path. The name is the selected combo
        /// text with '/' turned into '-', ':' removed and ".bin" added, so "dd/MM/yyyy HH:mm:ss"
        /// becomes "dd-MM-yyyy HHmmss.bin", although the content is tab-separated text.
        /// </summary>
        private void storeData(string path)
        {
            string filePath = "";
            string line;
            // Seven header rows: a title, date, time, firmware version, mode, sampling frequency
            // and full scales.
            string[] header = new string[7];
            // Position in tempQueue. In read-all mode it selects the combo entry with the same
            // index, so queue order must match file_list order.
            int count = 0;
            foreach (USBNode.AcquisitionStamped item in connection.tempQueue)
            {
                line = "";
                if (read_all)
                    comboBoxFile.SelectedIndex = count;
                filePath = path + (comboBoxFile.SelectedItem.ToString().Replace("/", "-") + ".bin").Replace(":", "");
                // An existing file is kept only if the user answers No; that entry is skipped, but
                // count still advances.
                bool overwrite = true;
                if (System.IO.File.Exists(filePath))
                    if (System.Windows.Forms.MessageBox.Show("The file already exists. Overwrite it?", "File already exists", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
                        overwrite = false;
                if (overwrite)
                {
                    try
                    {
                        using StreamWriter file = new StreamWriter(filePath);
                        // Uses the current culture; a non-matching entry throws FormatException,
                        // which escapes the IOException catch to writeAcquisition and stops the
                        // remaining items; the writer is closed either way.
                        DateTime fileDateTime = DateTime.ParseExact(comboBoxFile.SelectedItem.ToString(), "dd/MM/yyyy HH:mm:ss", null);
                        line = "";
                        // Trailing tabs pad each header row to nine tab-separated cells.
                        header[0] = "Information\t\t\t\t\t\t\t\t";
                        header[1] = "Date" + "\t" + fileDateTime.ToString("dd/MM/yyyy") + "\t\t\t\t\t\t\t";
                        header[2] = "Time" + "\t" + fileDateTime.ToString("HH:mm:ss") + "\t\t\t\t\t\t\t";
                        header[3] = "Firmware Version" + "\t" + fw_version + "\t\t\t\t\t\t\t";
                        // store mode
                        header[4] = "Mode" + "\t" + item.log_mode + "\t\t\t\t\t\t\t";
                        // store sampling frequency
                        header[5] = "Sampling frequency [Hz]" + "\t" + item.log_frequency + " Hz" + "\t\t\t\t\t\t\t";
                        // store full scales
                        header[6] = "Gyr FS:" + "\t" + item.fs[0] + ";\t" + "Axl FS: " + item.fs[1] + ";\t" + "Mag FS: " + item.fs[2] + ";\t" + "Hdr FS: " + item.fs[3] + "\t\t\t\t\t\t\t";
                        // The header checks and the per-sample checks must test the same bits in
                        // the same order, ENC between QUAT and TH, or values land under the wrong
                        // column.
                        uint temp_mode = item.file_mode;
                        // The EPOCH bit only picks the timestamp label: device clock or PC clock.
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.EPOCH) > 0)
                            line = "Timestamp [ms][dev]";
                        else
                            line = "Timestamp [ms][pc]";
                        // checking which sensors are available for current files
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.GYRO) > 0)
                            line = line + "\t" + "Gyr.X" + "\t" + "Gyr.Y" + "\t" + "Gyr.Z";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.AXL) > 0)
                            line = line + "\t" + "Axl.X" + "\t" + "Axl.Y" + "\t" + "Axl.Z";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.MAGN) > 0)
                            line = line + "\t" + "Mag.X" + "\t" + "Mag.Y" + "\t" + "Mag.Z";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.HDR_AXL) > 0)
                            line = line + "\t" + "HDR.X" + "\t" + "HDR.Y" + "\t" + "HDR.Z";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.QUAT) > 0)
                            line = line + "\t" + "q.w" + "\t" + "q.i" + "\t" + "q.j" + "\t" + "q.k";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.ENC) > 0)
                            line = line + "\t" + "ENC.x" + "\t" + "ENC.y" + "\t" + "ENC.z";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.TH) > 0)
                            line = line + "\t" + "TEMP" + "\t" + "RH";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.TP) > 0)
                            line = line + "\t" + "TEMP" + "\t" + "Pressure";
                        if ((temp_mode & (uint)Muse_HW.Acquisition_Type.RANGE) > 0)
                            line = line + "\t" + "Lum VIS" + "\t" + "Lum IR" + "\t" + "Range";
                        // writing current header                       
                        for (int ii = 0; ii < header.Length; ii++)
                            file.WriteLine(header[ii]);
                        // The column-name row follows the seven header rows directly.
                        file.WriteLine(line);
                        Thread.Sleep(1000);
                        // One row per sample: the timestamp, then each enabled sensor's text, in
                        // the same order as the column names.
                        item.acquisitionList.ForEach(delegate (Muse_Data data) {
                            line = data.getTimestampString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.GYRO) > 0)
                                line = line + "\t" + data.getGyroString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.AXL) > 0)
                                line = line + "\t" + data.getAXLString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.MAGN) > 0)
                                line = line + "\t" + data.getMagnString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.HDR_AXL) > 0)
                                line = line + "\t" + data.getHDRAXLString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.QUAT) > 0)
                                line = line + "\t" + data.getOrientationString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.ENC) > 0)
                                line = line + "\t" + data.getENCString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.TH) > 0)
                                line = line + "\t" + data.getTHString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.TP) > 0)
                                line = line + "\t" + data.getTPString();
                            if ((temp_mode & (uint)Muse_HW.Acquisition_Type.RANGE) > 0)
                                line = line + "\t" + data.getRangeString();
                            // Commas become dots so decimals use '.' whatever the culture; any
                            // comma inside a sensor string changes too.
                            line = line.Replace(',', '.');
                            file.WriteLine(line);
                        });
                        file.Close();
                        lblStatus.Text = "File " + (comboBoxFile.SelectedItem.ToString().Replace("/", "-") + ".bin").Replace(":", "") + " saved.";
                    }
                    catch (IOException)
                    {
                        // An IOException, for example when the file is open elsewhere, skips only
                        // this entry, and the loop goes on.
                        System.Windows.Forms.MessageBox.Show("File in use. Please close it.", "File in use", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                }
                count++;
            }
            // Ends read-all mode after every queued entry has been handled.
            read_all = false;
        }


        /// <summary>
        /// Asks for a target folder and saves tempQueue there through storeData. Closing the dialog
        /// without choosing does nothing, and an exception from saving is written to the console
        /// instead of being shown.
        /// </summary>
        private void writeAcquisition()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string Root = folderBrowserDialog.SelectedPath;
                if (Root != "")
                {
                    try
                    {
                        // storeData appends file names directly, so the separator is added here.
                        string path = Root + "\\";
                        storeData(path);
                        Thread.Sleep(1000);
                        read_all = false;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("The process failed: {0}", ex.ToString());
                    }
                }
                else
                    lblStatus.Text = "Operation cancelled.";
            }
        }

        private void BtnCom_Click(object sender, RoutedEventArgs e)
        {
            // Rescans WMI so ports plugged in after startup appear.
            UpdateDevicesList();
        }

        private void BtnDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            updateStatus();
        }
    }
}
