/*
 * Manages one BLE sensor node. It subscribes to the node's command and data characteristics, sends
 * commands, and turns the notifications that come back into UI text, chart points and decoded
 * samples. CmdCharacteristic_ValueChanged dispatches replies by command code and sets shared state
 * such as acqMode, full_scales, the calibration counters and the offload counters.
 * DataCharacteristic_ValueChanged reads that state to decode live stream packets or, while
 * enable_file_offload is set, to rebuild a stored log page by page and acknowledge each page. A
 * file-info reply must set acqMode and full_scales before an offload starts, and several lists are
 * static, so every node shares them.
 */
using static _talravo.Muse.Muse_HW;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.IO;
using System.Text;
using Windows.UI.Xaml;
using System.Windows.Threading;
using System.Windows.Controls;
using ZedGraph;
using Media3D = System.Windows.Media.Media3D;
using System.Runtime.InteropServices.WindowsRuntime;
using _talravo.Muse;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MuseV3Viewer
{
    /// <summary>
    /// This class is used to manage a single Muse node 
    /// </summary>
    public partial class BLENode : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the current node iteration counter which is updated during iterations. This is linked to all devices and uses static.
        /// </summary>
        static public int iterationCounter { get; set; }
        /// <summary>
        /// Static, so one value is shared by every node instance; the instance property
        /// EnablePublishing further down is a separate flag whose name differs only in letter case.
        /// </summary>
        public static bool enablePublishing { get; set; }
        // Stream and log flags
        public bool acquisitionStreamEnabled { get; set; }
        public bool acquisitionLogEnabled { get; set; }
        public bool enableView { get; set; }
        // Calibration properties
        public Calibration_Type cCalibrationType { get; set; }
        /// <summary>
        /// While true, the data handler forces acqMode to the accelerometer bit and does not plot
        /// accelerometer data. Instead it re-reads the 120 bytes after the packet header as 20
        /// six-byte accelerometer triples. When cCalibrationType is the custom type, it also adds
        /// them into sumX, sumY and sumZ.
        /// </summary>
        public bool calibrationStreamEnabled { get; set; }
        public List<float> calibChX { get; set; }
        public List<float> calibChY { get; set; }
        public List<float> calibChZ { get; set; }
        /// <summary>
        /// Running sums of accelerometer axes collected during a custom calibration stream.
        /// itCounter counts how many triples were added, so dividing a sum by itCounter gives that
        /// axis mean; for example, sumX of 20 over itCounter of 40 gives 0.5.
        /// </summary>
        public float sumX { get; set; }
        public float sumY { get; set; }
        public float sumZ { get; set; }
        public int itCounter { get; set; }
        /// <summary>
        /// Holds 12 floats as four columns of three. Column c, counted from 1, occupies indices
        /// 3(c-1) to 3(c-1)+2, so column 2 fills 3, 4 and 5. It is set to null after every download
        /// or upload, so it has to be allocated again before the next exchange.
        /// </summary>
        public float[] calibResult { get; set; }
        /// <summary>
        /// These flags, with calibColCounter, drive the column-by-column calibration exchange in
        /// the command handler. Each reply triggers the next column until four have been handled,
        /// and then the flag, the counter and calibResult are cleared.
        /// </summary>
        public bool enableUploadCalibration { get; set; }
        public bool enableDownloadCalibration { get; set; }
        /// <summary>
        /// Column counter for the calibration exchange. A downloaded column is stored at offset
        /// (calibColCounter - 1) * 3, so the stored indices stay inside a 12-element calibResult
        /// only for values 1 to 4.
        /// </summary>
        public int calibColCounter { get; set; }

        // Calibration temporary sums
        private float[] tmpSum4Calib = new float[3];

        // UDP publishing
        public bool EnablePublishing { get; set; }
        public string ChannelToBePublished { get; set; }

        /// <summary>  
        /// This is the dimension of the packet when streaming; this value changes as a function of the acquisitionMode  
        /// </summary>
        private int packetDim = 18;

        /// <summary>  
        /// This is the maximum iteration when updating the ui graph; it is related to the packet dimension  
        /// </summary>
        private int NUMBER_OF_PACKET_ITERATION = 12;

        // List of all dates (for generating log filenames)
        public List<string> dateList = new List<string>();

        // The bytes transferred from the node
        private byte[] tmp = new byte[0];
        // List of all log modes
        public List<int> log_mode_list = new List<int>();
        // List of all log frequencies
        public List<int> log_freq_list = new List<int>();

        // List of axl full scales
        public List<int> axl_fs_list = new List<int>();
        // List of gyr full scales
        public List<int> gyro_fs_list = new List<int>();
        // List of mag full scales
        public List<int> mag_fs_list = new List<int>();
        // List of hdr full scales
        public List<int> hdr_fs_list = new List<int>();

        // The string which will be only transient on ui
        private string streamString;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the new text equals the old one, so a
        /// bound view refreshes on each assignment.
        /// </summary>
        public string StreamString
        {
            get
            {
                return streamString;
            }
            set
            {
                streamString = value;
                OnPropertyChanged("StreamString");
            }
        }

        private int estimate_iterations = 10;
        // Expected time interval tRef (expressed in seconds) between two packets
        public double result_estimate;
        /// <summary>
        /// Separators for splitting the hex dump of a notification. BitConverter output has its
        /// dashes replaced by spaces before the split, so each token is exactly one byte in two hex
        /// digits.
        /// </summary>
        private char[] whitespace = new char[] { ' ', '\t' };

        // Current mode and frequency descriptions
        public string modeStr = "";
        public string freqStr = "";

        public ushort DeviceID { get; set; }

        public Windows.Devices.Bluetooth.BluetoothLEDevice BLEDevice { get; set; }
        public ObservableCollection<BluetoothLEAttributeDisplay> ServiceCollection { get; set; }
        public ObservableCollection<BluetoothLEAttributeDisplay> CharacteristicCollection { get; set; }

        public Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService SelectedService { get; set; }

        /// <summary>
        /// Commands and acknowledgements are written to the command characteristic, and its
        /// notifications carry the replies. The data characteristic carries live stream and
        /// file-offload notifications, and it also receives firmware chunks during an update.
        /// </summary>
        public GattCharacteristic SelectedCharacteristic_cmd { get; set; }
        public GattCharacteristic SelectedCharacteristic_data { get; set; }

        // Array of the characteristics 
        public ObservableCollection<GattCharacteristic> registeredCharacteristic_cmd = new ObservableCollection<GattCharacteristic>();
        /// <summary>
        /// Each list holds the characteristics whose ValueChanged handler is currently attached.
        /// Removal always takes the last entry, so the lists behave as stacks paired with the Add
        /// methods.
        /// </summary>
        public ObservableCollection<GattCharacteristic> registeredCharacteristic_data = new ObservableCollection<GattCharacteristic>();

        // Array of the characteristics (network)
        public static ObservableCollection<GattCharacteristic> SelectedCharacteristicNetwork_cmd { get; set; }
        public static ObservableCollection<GattCharacteristic> SelectedCharacteristicNetwork_data { get; set; }

        /// <summary>
        /// These public properties decide whether each toggle method subscribes or unsubscribes.
        /// The private fields below are separate flags that record whether a ValueChanged handler
        /// is attached, and they stop the Add methods from attaching it twice.
        /// </summary>
        public bool SubscribedForNotifications_cmd { get; set; }
        public bool SubscribedForNotifications_data { get; set; }

        private bool subscribedForNotifications_cmd = false;
        private bool subscribedForNotifications_data = false;

        // Device data
        private Data_Typedef mData;

        private string deviceName;
        public string DeviceName
        {
            get
            {
                return deviceName;
            }
            set
            {
                // Compares against the current property value, so assigning the same name again
                // raises no PropertyChanged event, unlike StreamString.
                if (value != DeviceName)
                {
                    deviceName = value;
                    OnPropertyChanged("DeviceName");
                }
            }
        }

        /// <summary>
        /// Per-sensor resolutions that scale raw 16-bit counts. They are replaced by state,
        /// full-scale and file-info replies, and both decoders read whatever was stored last, so a
        /// reply arriving mid-stream changes the scaling of later samples.
        /// </summary>
        public Muse_HW.FullScales full_scales;

        /// <summary>
        /// Set from byte 10 of a state reply that carries the stream configuration, next to the
        /// frequency text in freqStr.
        /// </summary>
        public int current_acquisition_frequency;
        public int current_acquisition_dt;

        /// <summary>
        /// Setup reads dev, serv and chars together once any of them is non-null. The third service
        /// and the first two characteristic entries are taken by position, so serv needs at least
        /// three entries and chars at least two.
        /// </summary>
        public BLENode(Windows.Devices.Bluetooth.BluetoothLEDevice dev, ObservableCollection<BluetoothLEAttributeDisplay> serv, ObservableCollection<BluetoothLEAttributeDisplay> chars)
        {
            // mData is created before any subscription starts, so a state reply arriving early has
            // an object to write into.
            mData = new Data_Typedef();

            // Both toggle methods are async void, so the constructor returns before notifications
            // are enabled, and failures inside them never reach the caller. Their CCCD writes can
            // overlap in time.
            if (dev != null || serv != null || chars != null)
            {
                BLEDevice = dev;
                ServiceCollection = serv;
                CharacteristicCollection = chars;
                DeviceName = BLEDevice.Name;

                // The command/data split is purely positional. Entry 0 of chars is used for
                // commands and entry 1 for data, so a different order in chars would send commands
                // to the data characteristic.
                SelectedService = ServiceCollection[2].service;
                SelectedCharacteristic_cmd = CharacteristicCollection[0].characteristic;
                SelectedCharacteristic_data = CharacteristicCollection[1].characteristic;

                // Manage characteristic setup
                ToggleCmdCharacteristicSubscription();
                ToggleDataCharacteristicSubscription();
            }
        }

        /// <summary>
        /// Returns the characteristics of a service wrapped for display. If access is denied,
        /// discovery does not report Success, or either call throws, the result is an empty
        /// collection rather than null.
        /// </summary>
        public static async Task<ObservableCollection<BluetoothLEAttributeDisplay>> GetCharacteristics(GattDeviceService selectedService)
        {
            var characteristicCollection = new ObservableCollection<BluetoothLEAttributeDisplay>();

            IReadOnlyList<GattCharacteristic> characteristics = null;
            try
            {
                // Ensure we have access to the device.
                var accessStatus = await selectedService.RequestAccessAsync();
                if (accessStatus == DeviceAccessStatus.Allowed)
                {
                    // BluetoothCacheMode is Cached by default
                    var result = await selectedService.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        characteristics = result.Characteristics;
                    }
                    else
                    {
                        characteristics = new List<GattCharacteristic>();
                    }
                }
                else
                {
                    characteristics = new List<GattCharacteristic>();
                }
            }
            catch (Exception ex)
            {
                characteristics = new List<GattCharacteristic>();
            }

            // The wrapping loop runs outside the try, so only the access and discovery steps are
            // covered by the catch above.
            foreach (GattCharacteristic characteristic in characteristics)
            {
                characteristicCollection.Add(new BluetoothLEAttributeDisplay(characteristic));
            }

            return characteristicCollection;
        }

        /// <summary>
        /// Function which sends message via Bluetooth
        /// </summary>
        public async Task<bool> SendMessage(byte[] message)
        {
            // A new DataWriter is used per call. The BigEndian setting affects only multi-byte
            // numeric writes, so WriteBytes emits the message bytes exactly in the order given.
            DataWriter writer = new DataWriter();
            writer.ByteOrder = ByteOrder.BigEndian;
            writer.WriteBytes(message);
            try
            {
                // DetachBuffer hands the written bytes to the GATT write. The method returns false
                // only when the write throws; a write that completes with a non-success status
                // still returns true, because that status is not inspected.
                await SelectedCharacteristic_cmd.WriteValueAsync(writer.DetachBuffer());
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // Commands

        /// <summary>
        /// Function to subscribe to characteristic notifications using the command characteristic
        /// </summary>
        private async void ToggleCmdCharacteristicSubscription()
        {
            // On the subscribe path, Indicate is preferred when the characteristic offers both
            // Indicate and Notify. With neither flag, cccdValue stays None, and that None is still
            // written to the descriptor.
            if (!SubscribedForNotifications_cmd)
            {
                var cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                if (SelectedCharacteristic_cmd.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }

                else if (SelectedCharacteristic_cmd.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }

                try
                {
                    // Enable notifications; the handler is attached only once the write succeeds.
                    var status = await SelectedCharacteristic_cmd.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                    if (status == GattCommunicationStatus.Success)
                    {
                        AddValueChangedHandlerCmd();
                    }
                }
                catch (System.UnauthorizedAccessException e)
                {
                }
            }
            else
            {
                try
                {
                    // Disable notifications 
                    var status = await SelectedCharacteristic_cmd.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    // On the unsubscribe path only the property is cleared. The command
                    // ValueChanged handler and the private flag are left as they are here.
                    if (status == GattCommunicationStatus.Success)
                    {
                        SubscribedForNotifications_cmd = false;
                    }
                }
                catch (System.UnauthorizedAccessException e)
                {
                }
            }
        }

        // Data
        /// <summary>
        /// Function to subscribe to characteristic notifications using the data characteristic
        /// </summary>
        private async void ToggleDataCharacteristicSubscription()
        {
            if (!SubscribedForNotifications_data)
            {
                GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;

                if (SelectedCharacteristic_data.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else if (SelectedCharacteristic_data.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }

                try
                {
                    // Unlike the command path, nothing is written when the data characteristic
                    // supports neither Indicate nor Notify, so the handler is not attached in that
                    // case.
                    if (cccdValue != GattClientCharacteristicConfigurationDescriptorValue.None)
                    {
                        // Enable notifications 
                        var status = await SelectedCharacteristic_data.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                        if (status == GattCommunicationStatus.Success)
                        {
                            AddValueChangedHandlerData();
                        }
                    }
                }
                catch (System.UnauthorizedAccessException e)
                {
                }
            }
            else
            {
                // initialize status
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                try
                {
                    // Disable notifications 
                    status = await SelectedCharacteristic_data.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    if (status == GattCommunicationStatus.Success)
                    {
                        SubscribedForNotifications_data = false;
                    }
                    // The handler is detached even when the disable write does not return Success.
                    // Only the update of the public flag depends on that status.
                    RemoveValueChangedHandlerData();
                }
                catch (System.UnauthorizedAccessException e)
                {
                }
            }
        }

        /// <summary>
        /// Add value changed event handler for the command characteristic.
        /// </summary>
        private void AddValueChangedHandlerCmd()
        {
            // The private flag makes this idempotent: a second call while a handler is attached
            // adds nothing and leaves the list unchanged.
            if (!subscribedForNotifications_cmd)
            {
                // After Add, the last element is the characteristic just added. The handler is
                // therefore attached to SelectedCharacteristic_cmd, and the list keeps the
                // reference for later removal.
                registeredCharacteristic_cmd.Add(SelectedCharacteristic_cmd);
                int lastCharacteristic_cmd = registeredCharacteristic_cmd.Count;
                GattCharacteristic lastCharacteristicUsed_cmd = registeredCharacteristic_cmd[lastCharacteristic_cmd - 1];
                lastCharacteristicUsed_cmd.ValueChanged += CmdCharacteristic_ValueChanged;
                subscribedForNotifications_cmd = true;
            }
        }

        /// <summary>
        /// Add value changed event handler for the data characteristic.
        /// </summary>
        private void AddValueChangedHandlerData()
        {
            // Same pattern as the command version: a guard flag, push onto the list, then attach
            // the data handler to the element just pushed.
            if (!subscribedForNotifications_data)
            {
                registeredCharacteristic_data.Add(SelectedCharacteristic_data);
                int lastCharacteristic_data = registeredCharacteristic_data.Count;
                GattCharacteristic lastCharacteristicUsed_data = registeredCharacteristic_data[lastCharacteristic_data - 1];
                lastCharacteristicUsed_data.ValueChanged += DataCharacteristic_ValueChanged;
                subscribedForNotifications_data = true;
            }
        }

        /// <summary>
        /// Remove the value changed event handler of the data characteristic.
        /// </summary>
        private void RemoveValueChangedHandlerData()
        {
            // Pairs with AddValueChangedHandlerData. It detaches from, and pops, the most recently
            // registered data characteristic, which is the one the add attached to while only one
            // is registered at a time.
            if (subscribedForNotifications_data)
            {
                registeredCharacteristic_data[registeredCharacteristic_data.Count - 1].ValueChanged -= DataCharacteristic_ValueChanged;
                registeredCharacteristic_data.RemoveAt(registeredCharacteristic_data.Count - 1);
                subscribedForNotifications_data = false;
            }
        }

        // Flag which manages binary data char content
        public byte[] RawDataCharContent;

        /// <summary>
        /// This is a temp string which is shown in the Muse Cmd box.
        /// </summary>
        private string cmd_output_string_;
        /// <summary>
        /// Raises PropertyChanged on each set. The command handler reuses it as scratch text for
        /// many different labels, so its value is whatever the last reply wrote.
        /// </summary>
        public string cmd_output_string
        {
            get
            {
                return cmd_output_string_;
            }
            set
            {
                cmd_output_string_ = value;
                OnPropertyChanged("cmd_output_string");
            }
        }

        /// <summary>
        /// This is a temp string which is shown in the Muse Cmd Raw box.
        /// </summary>
        private string cmd_raw_output_string_;
        /// <summary>
        /// Set to the spaced hex dump of every command notification before dispatch, and cleared
        /// after a firmware-update reply.
        /// </summary>
        public string cmd_raw_output_string
        {
            get
            {
                return cmd_raw_output_string_;
            }
            set
            {
                cmd_raw_output_string_ = value;
                OnPropertyChanged("cmd_raw_output_string");
            }
        }

        public string devId;
        private int counter = 0;

        public bool stopHere;
        public int triggerCounter;

        #region TimeStamps
        /// <summary>
        /// Bit mask of the enabled data types. Each DataType flag present adds one field to every
        /// sample group. It is set by state, log-status and file-info replies and forced to the
        /// accelerometer bit while calibrating. Both decoders read it, so it must describe the
        /// stream or file being decoded.
        /// </summary>
        public uint acqMode = 0;
        public ulong fileTime = 0;
        public DateTime fileTimestamp;

        // Reference epoch (seconds, POSIX time) added to the device timestamps
        private ulong reference_epoch = 1580000000;

        #endregion

        // Data memorization
        public List<Muse_Data> encData;

        #region Data Characteristic handler

        /// <summary>
        /// Handles every data notification. With enable_file_offload set, chunks are buffered and
        /// decoded one page at a time into acquisitionList, with an acknowledgement after each page
        /// and a percentage shown. Otherwise the payload is a live packet whose groups are decoded,
        /// plotted and shown. Being async void, a new call can begin while an earlier one awaits
        /// the dispatcher.
        /// </summary>
        private async void DataCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // RawDataCharContent is a public field overwritten on every notification, so it only
            // ever holds the latest payload.
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out RawDataCharContent);
            // The hex text round trip rebuilds the same bytes, one per token. A payload 0x0A 0xFF
            // becomes "0A FF", splits into "0A" and "FF", and parses back to 10 and 255. An empty
            // payload yields an empty string and is skipped.
            var raw = BitConverter.ToString(RawDataCharContent);
            raw = raw.Replace("-", " ");
            if (raw.Length != 0)
            {
                string[] resultString = raw.Split(whitespace);
            byte[] messageValue = new byte[resultString.Length];
                for (int i = 0; i < resultString.Length; i++)
            {
                int tempInt = Convert.ToInt16(resultString[i], 16);
                messageValue[i] = Convert.ToByte(tempInt);
                }

                // If calibration is enabled we set the accelerometer acq mode
                if (calibrationStreamEnabled)
                {
                    // Forcing the accelerometer bit makes the packet-size lookup and the AXL
                    // branch below use the accelerometer layout, whatever mode the device was
                    // configured with.
                    acqMode = (uint)Muse_Utils.DataType.DATA_TYPE_AXL;
                }

                // Offload mode treats each notification as one chunk of a stored file rather than
                // as a live packet. The chunks are buffered until a whole page is present.
                if (enable_file_offload)
                {
                    // Appending through Task.Run and then blocking on Wait serialises the add. The
                    // handler continues only after the chunk is in the container, and an exception
                    // from the add is swallowed by the empty catch.
                    var task_frames = new List<Task>
                    {
                        Task.Run(() => file_offload_container.Add(messageValue))
                    };
                    try
                    {
                        Task.WhenAll(task_frames).Wait();
                    }
                    catch { }

                    // iteration_counter counts chunks of the current download and drives both the
                    // page-boundary test and the progress percentage. packet_counter_data_ is the
                    // count that OnTimedEvent checks.
                    iteration_counter++;
                    packet_counter_data_++;
                    // A page is decoded every 16 chunks, or at the final chunk. With 128-byte
                    // chunks, 16 make one 2048-byte page. A 5000-byte file gives num_of_chunks =
                    // 40, so pages are decoded after chunks 16, 32 and 40.
                    if (iteration_counter % 16 == 0 || iteration_counter == num_of_chunks)
                    {
                        var page_length_true = page_length;
                        // The last page is shorter. In the 5000-byte example, received_bytes is
                        // 4096 after two pages, so 904 bytes remain and page_length_true becomes
                        // 904 instead of 2048.
                        if (logFileSize_ - received_bytes < page_length)
                        {
                            page_length_true = logFileSize_ - received_bytes;
                        }
                        // SelectMany joins the buffered chunks into one array in arrival order.
                        // Bytes beyond the whole groups that fit in page_length_true stay in the
                        // array but are not decoded.
                        var flattenedFile = file_offload_container.SelectMany(a => a).ToArray();

                        var head_offset = 8;

                        // The first 8 bytes of a page hold its timestamp and the groups fill the
                        // rest; integer division drops a trailing partial group. If
                        // GetPacketDimension returned 12, the 904-byte page would give (904 - 8) /
                        // 12 = 74 groups.
                        var num_of_packets = (page_length_true - head_offset) / Muse_Utils.GetPacketDimension(acqMode); // Number of data sample group in the packet

                        // These two buffers are reused for every field of every group. Each field
                        // stores a Clone, so later fields overwrite the buffers without altering
                        // samples already stored.
                        var final_array = new float[3];
                        var final_array_int = new int[3];

                        // Reads the first 8 page bytes, keeps the low 40 bits (5 bytes), and adds
                        // reference_epoch multiplied by 1000, so the device count is treated as
                        // milliseconds after that reference. Every group of the page starts with
                        // this same timestamp unless an SCS field replaces it.
                        ulong timestamp_of_file = BitConverter.ToUInt64(flattenedFile, 0);
                        timestamp_of_file &= 0xFFFFFFFFFF; // Reset all bytes except timestamp
                        timestamp_of_file += (reference_epoch) * (1000);

                        var head = 8; //byte offset to trim timestamp; runs on across the sample groups

                        for (int jj = 0; jj < num_of_packets; jj++)
                        {

                            // Each group gets its own sample object stamped with the page
                            // timestamp, so the groups stored from one page differ only in the
                            // fields decoded below.
                            var currentData = new Muse_Data() { Timestamp = timestamp_of_file };

                            // Fields are decoded in a fixed order: GYR, AXL, MAG, HDR, QUA, SCS,
                            // TH, TP, RANGE, ENC. Each present field advances head by 6 bytes, so
                            // moving one block changes which bytes every later field reads, and
                            // after the last field head stands at the next group.
                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_GYR) > 0)
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    // Each axis is a signed 16-bit count at head, head+2 and
                                    // head+4, multiplied by the current gyro resolution. For
                                    // example, a count of 1000 with a resolution of 0.07 becomes
                                    // 70.
                                    final_array[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));
                                    final_array[i] *= full_scales.current_gyr_resolution;                                   
                                }

                                currentData.Gyro = (float[])final_array.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_AXL) > 0)
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    final_array[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));
                                    final_array[i] *= full_scales.current_axl_resolution; // Acc
                                }

                                currentData.Axl = (float[])final_array.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_MAG) > 0)
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    final_array[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));
                                    final_array[i] *= full_scales.current_mag_resolution; // Mag
                                }

                                currentData.Magn = (float[])final_array.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_HDR) > 0)
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    final_array[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));
                                    final_array[i] *= full_scales.current_hdr_resolution;
                                    final_array[i] /= 16; //temporary fix
                                }

                                currentData.HDR_Axl = (float[])final_array.Clone();
                                head += 6; //just 6 
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_QUA) > 0)
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    // Raw counts are divided by 32767, so a count of 16384 gives
                                    // about 0.5. The results fill components 1 to 3 of Quaternion,
                                    // which must already be an array of at least four elements.
                                    final_array[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));
                                    final_array[i] /= 32767; 
                                    currentData.Quaternion[i + 1] = final_array[i];
                                }

                                // Currently firmware sends back only three [quaternion] vector components (and one scale factor)
                                // Here we reconstruct the fourth component.
                                // q0 = sqrt(1-(q1^2+q2^2+q3^2))
                                currentData.Quaternion[0] = (float)Math.Sqrt(Math.Max(0, 1-(currentData.Quaternion[1]*currentData.Quaternion[1]+ currentData.Quaternion[2] * currentData.Quaternion[2]+currentData.Quaternion[3] * currentData.Quaternion[3])));
                               
                                // With components 0.5, 0.5 and 0.5, the squares sum to 0.75 and q0
                                // becomes 0.5. Math.Max(0, ...) keeps rounding from passing a
                                // negative number to Math.Sqrt when the sum slightly exceeds 1.
                                head += 6; //only 6
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_SCS) > 0)
                            {
                                // Six bytes are copied into an 8-byte buffer so the top two bytes
                                // are zero before the read. The mask then keeps 48 bits, and the
                                // result replaces the page timestamp for this group only.
                                var tmpRawVal = new byte[8];
                                Array.Copy(flattenedFile, head, tmpRawVal, 0, 6);
                                var tmpTimestamp = BitConverter.ToUInt64(tmpRawVal, 0);
                                tmpTimestamp &= 0xFFFFFFFFFFFF; // Reset all bytes except timestamp
                                tmpTimestamp += reference_epoch * 1000;

                                currentData.Timestamp = tmpTimestamp;

                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_TH) > 0)
                            {
                                // Two unsigned 16-bit values are read, the first at head and the
                                // second at head + 2. The last two bytes of the 6-byte field are
                                // skipped.
                                final_array[0] = BitConverter.ToUInt16(flattenedFile, head);
                                final_array[0] *= 0.00267F;  // 16-bit value to celsius degrees
                                final_array[0] -= 45;
                                final_array[1] = BitConverter.ToUInt16(flattenedFile, head + 2);
                                final_array[1] *= 0.001907F; // 16-bit value percent
                                final_array[1] -= 6;

                                currentData.TH = (float[])final_array.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_TP) > 0)
                            {
                                // Bytes head to head+2 form a 24-bit unsigned value assembled by
                                // shifts, and the signed 16-bit value is read from head+3, so the
                                // two readings use five of the six bytes. Bytes 00 10 00 at head
                                // give 4096, which divided by 4096 is 1.
                                final_array[0] = BitConverter.ToInt16(flattenedFile, head + 3);
                                final_array[0] /= (100); // 16-bit value to celsius degrees

                                final_array[1] = (flattenedFile[head] + (flattenedFile[head + 1] << 8) + (flattenedFile[head + 2] << 16)); // 24-bit value
                                final_array[1] /= (4096); // 16-bit value percent

                                currentData.TP = (float[])final_array.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_RANGE) > 0)
                            {
                                final_array_int[0] = BitConverter.ToUInt16(flattenedFile, head);
                                final_array_int[1] = BitConverter.ToUInt16(flattenedFile, head + 2); // Not needed now, since all info stored in first 2 bytes
                                final_array_int[2] = BitConverter.ToUInt16(flattenedFile, head + 4); // Not needed

                                currentData.Range = (int[])final_array_int.Clone();
                                head += 6;
                            }

                            if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_ENC) > 0)
                            {
                                //needed for encoder
                                for (var i = 0; i < 3; i++)
                                {
                                    // Encoder values accumulate. Each raw signed 16-bit value is
                                    // added to the same axis of the last entry in acquisitionList,
                                    // so raw values 5, 3 and -2 yield 5, 8 and 6. The list is
                                    // static, so that entry may come from an earlier page or node,
                                    // and it must carry an ENC array.
                                    final_array_int[i] = BitConverter.ToInt16(flattenedFile, head + (i * 2));

                                    if (acquisitionList.Count > 0)
                                    {
                                        final_array_int[i] += acquisitionList[acquisitionList.Count - 1].ENC[i];
                                    }
                                }

                                currentData.ENC = (int[])final_array_int.Clone();
                                head += 6;
                            }


                            // acquisitionList is static, so decoded samples from every node and
                            // every download land in one list, in the order they are decoded.
                            acquisitionList.Add(currentData);
                        }
                        // received_bytes grows by the page length actually used, 2048 per full
                        // page. The container is emptied so the next page is built from new chunks
                        // only.
                        received_bytes += page_length_true;
                        file_offload_container.Clear();
                        // Send ack
                        var ackBuffer = new byte[20];
                        ackBuffer[0] = 0x00; // Destination 
                        ackBuffer[1] = 0x01; // 2° element: length 
                        ackBuffer[2] = (byte)(Muse_Utils.Muse_CommandList.CMD_MEMORY_FILE_CONTROL); // 3° element: cmd value 

                        // The acknowledgement is the same 20-byte frame sent when the control
                        // reply arrives, with the remaining bytes zero. Wait blocks this handler
                        // until the write task ends, so each acknowledgement follows the decoding
                        // of its page.
                        var task_frames2 = new List<Task>
                        {
                            Task.Run(() => SelectedCharacteristic_cmd.WriteValueAsync(ackBuffer.AsBuffer()))
                        };
                        try
                        {
                            Task.WhenAll(task_frames2).Wait();
                        }
                        catch { }

                    }

                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                    {
                        // Progress uses integer arithmetic on chunks, so 20 of 40 chunks shows
                        // 50%. It is updated after every chunk, not only after each page. A
                        // num_of_chunks of zero would make this division throw.
                        PagesGateway.BlePg.MessageBox.Text = ((iteration_counter * 100) / num_of_chunks).ToString() + "%";
                    });

                    // Offload ends once the decoded byte count reaches the file size. Clearing the
                    // flags makes later data notifications fall back to live decoding, and
                    // received_bytes is reset for the next download.
                    if (received_bytes >= logFileSize_)
                    {
                        end_of_file_offload = true;
                        enable_file_offload = false;
                        received_bytes = 0;
                        BLE.readFile = false;
                    }
                }
                else
                {
                //reads current timestamp
                byte[] valueTS = new byte[8];
                // A live packet starts with a 5-byte timestamp, copied into an 8-byte buffer so
                // the upper bytes are zero, then offset by the reference epoch in milliseconds.
                // This value is passed to the decoder for every group in the packet.
                Array.Copy(messageValue, 0, valueTS, 0, 5);
                var currentTime_val = BitConverter.ToUInt64(valueTS, 0);
                currentTime_val += reference_epoch * 1000;
                    string payloadDataStr = "";

                // Groups come from a fixed 120-byte region after the 8-byte header. With a 12-byte
                // group there are 120 / 12 = 10 groups, at offsets 8, 20, and so on up to 116. A
                // dimension of zero or less leaves num_of_packets at 0, so nothing is decoded and
                // no division by zero occurs.
                int packet_dimension = Muse_Utils.GetPacketDimension(acqMode);
                int num_of_packets = 0;
                if (packet_dimension > 0)
                {
                    num_of_packets = 120 / packet_dimension;
                }

                int indexOffset = 8;
                for (int i = 0; i < num_of_packets; i++)
                {
                    byte[] tmpRawVal = new byte[packet_dimension];
                    // Each group is copied into its own buffer, so the helper decoders read from
                    // offset 0 of the group rather than from the start of the packet.
                    Array.Copy(messageValue, indexOffset, tmpRawVal, 0, packet_dimension);
                    // offset tallies the bytes taken by the fields already handled, 6 per field
                    // present. Only the SCS, TH, TP and ENC helpers read at it.
                    int offset = 0;
                    // retrieveData decodes the whole group with the current resolutions. logData
                    // is the shared static list that is also passed to the encoder decoder further
                    // down.
                    var currentData = Muse_Utils.retrieveData(acqMode, tmpRawVal, currentTime_val, full_scales.current_axl_resolution, full_scales.current_gyr_resolution, full_scales.current_mag_resolution, full_scales.current_hdr_resolution, logData); // Acc

                    if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_GYR) > 0)
                        {
                            payloadDataStr += currentData.getGyroString() + "\t";
                            offset += 6;

                            // Every chart update is awaited on the dispatcher, so this handler
                            // advances one group at a time at the pace of the UI thread.
                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                        {
                            if (PagesGateway.BlePg.gyroChart_ != null)
                            {
                                for (int chInd = 0; chInd < 3; chInd++)
                                {
                                    // Sliding window: once a curve holds as many points as the X
                                    // axis maximum, the oldest point is removed. Every remaining
                                    // point except the last then moves one step left, so the new
                                    // point can be placed at index Count - 1.
                                    if (PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count >= PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.XAxis.Scale.Max)
                                    {
                                        PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[chInd].RemovePoint(0);
                                        for (int jj = 0; jj < PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count - 1; jj++)
                                        {
                                            PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[chInd].Points[jj].X -= 1;
                                        }
                                    }
                                }

                                // The new sample is plotted at the index of the current last
                                // point, using the point count of curve 0 for all three axes.
                                PagesGateway.BlePg.gyroChart_.PlotData(PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[0].Points.Count - 1, currentData.Gyro);

                                // Variables for display
                                for (int jj = 0; jj < 3; jj++)
                                {
                                    // Scans all three curves for null points. When one is found at
                                    // index kk, that index is removed from every curve, and then
                                    // the X of each point before the last two is lowered by one.
                                    for (int kk = 0; kk < PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[jj].Points.Count; kk++)
                                    {
                                        if (PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[jj].Points[kk] == null)
                                        {
                                            for (int mm = 0; mm < 3; mm++)
                                            {
                                                PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[mm].RemovePoint(kk);
                                                for (int ii = 0; ii < PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[mm].Points.Count - 2; )
                                                {
                                                    PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.CurveList[mm].Points[ii].X -= 1;
                                                    ii++;
                                                }
                                            }
                                        }
                                    }
                                }
                                // AxisChange lets ZedGraph recompute the axis scales after the
                                // points have been added, removed and shifted.
                                PagesGateway.BlePg.gyroChart_.chartControl_.GraphPane.AxisChange();
                            }
                        });
                    }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_AXL) > 0)
                        {
                            if (calibrationStreamEnabled)
                            {
                                // During calibration the AXL field does not come from
                                // retrieveData. On each pass of the group loop, the fixed 120
                                // bytes after the header are re-read as 20 six-byte triples, and
                                // only the custom calibration type adds them to the sums.
                                var tempMessageValue = new byte[120];
                                Array.Copy(messageValue, 8, tempMessageValue, 0, 120);
                                var tmpAxlVal = new byte[6];
                                for (int k = 0; k < 20; k++)
                                {
                                    Array.Copy(tempMessageValue, k * 6, tmpAxlVal, 0, 6);
                                    var currentData_ = Muse_Utils.DataTypeAXL(tmpAxlVal, 0, full_scales.current_axl_resolution); // Acc
                                    offset += 6;
                                    if (cCalibrationType == Calibration_Type.calTypeCustom)
                                    {
                                        sumX += currentData_.Axl[0];
                                        sumY += currentData_.Axl[1];
                                        sumZ += currentData_.Axl[2];
                                        itCounter++;
                                    }
                                }
                            }
                            else
                            {
                                payloadDataStr += currentData.getAXLString() + "\t";
                                offset += 6;
                                await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                            {
                                // Same sliding window and null cleanup as the gyro chart, applied
                                // to the accelerometer chart; its shift loop moves every point
                                // except the last.
                                if (PagesGateway.BlePg.accChart_ != null)
                                {
                                    for (int chInd = 0; chInd < 3; chInd++)
                                    {
                                        if (PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count >= PagesGateway.BlePg.accChart_.chartControl_.GraphPane.XAxis.Scale.Max)
                                        {
                                            PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[chInd].RemovePoint(0);
                                            for (int jj = 0; jj < PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count - 1; jj++)
                                            {
                                                PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[chInd].Points[jj].X -= 1;
                                            }
                                        }
                                    }

                                    PagesGateway.BlePg.accChart_.PlotData(PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[0].Points.Count - 1, currentData.Axl);

                                    // Variables for display
                                    for (int jj = 0; jj < 3; jj++)
                                    {
                                        for (int kk = 0; kk < PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[jj].Points.Count; kk++)
                                        {
                                            if (PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[jj].Points[kk] == null)
                                            {
                                                for (int mm = 0; mm < 3; mm++)
                                                {
                                                    PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[mm].RemovePoint(kk);
                                                    for (int ii = 0; ii < PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[mm].Points.Count - 1; )
                                                    {
                                                        PagesGateway.BlePg.accChart_.chartControl_.GraphPane.CurveList[mm].Points[ii].X -= 1;
                                                        ii++;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    PagesGateway.BlePg.accChart_.chartControl_.GraphPane.AxisChange();
                                }
                            });
                            }
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_HDR) > 0)
                        {
                            payloadDataStr += currentData.getHDRAXLString() + "\t";
                            offset += 6;
                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                        {
                            // Same sliding window and null cleanup, applied to the high-range
                            // accelerometer chart with the HDR_Axl values.
                            if (PagesGateway.BlePg.accHDRChart_ != null)
                            {
                                for (int chInd = 0; chInd < 3; chInd++)
                                {
                                    if (PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count >= PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.XAxis.Scale.Max)
                                    {
                                        PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[chInd].RemovePoint(0);
                                        for (int jj = 0; jj < PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count - 1; jj++)
                                        {
                                            PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[chInd].Points[jj].X -= 1;
                                        }
                                    }
                                }

                                PagesGateway.BlePg.accHDRChart_.PlotData(PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[0].Points.Count - 1, currentData.HDR_Axl);

                                // Variables for display
                                for (int jj = 0; jj < 3; jj++)
                                {
                                    for (int kk = 0; kk < PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[jj].Points.Count; kk++)
                                    {
                                        if (PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[jj].Points[kk] == null)
                                        {
                                            for (int mm = 0; mm < 3; mm++)
                                            {
                                                PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[mm].RemovePoint(kk);
                                                for (int ii = 0; ii < PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[mm].Points.Count - 1; )
                                                {
                                                    PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.CurveList[mm].Points[ii].X -= 1;
                                                    ii++;
                                                }
                                            }
                                        }
                                    }
                                }
                                PagesGateway.BlePg.accHDRChart_.chartControl_.GraphPane.AxisChange();
                            }
                        });
                    }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_MAG) > 0)
                        {
                            payloadDataStr += currentData.getMagnString() + "\t";
                            offset += 6;
                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                            {
                                // The 3D view radius follows the first magnetometer axis divided
                                // by 50, so an x value of 100 gives a radius of 2.
                                if (PagesGateway.BlePg.spaceChart_ != null)
                                {
                                    PagesGateway.BlePg.spaceChart_.ViewModel.Radius = (currentData.Magn[0] / 50);
                                }
                                if (PagesGateway.BlePg.magnChart_ != null && currentData.Magn != null)
                                {
                                    for (int chInd = 0; chInd < 3; chInd++)
                                    {
                                        if (PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count >= PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.XAxis.Scale.Max)
                                        {
                                            PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[chInd].RemovePoint(0);
                                            for (int jj = 0; jj < PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count - 1; jj++)
                                            {
                                                PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[chInd].Points[jj].X -= 1;
                                            }
                                        }
                                    }

                                    PagesGateway.BlePg.magnChart_.PlotData(PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[0].Points.Count - 1, currentData.Magn);
                                    // Variables for display
                                    for (int jj = 0; jj < 3; jj++)
                                    {
                                        for (int kk = 0; kk < PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[jj].Points.Count; kk++)
                                        {
                                            if (PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[jj].Points[kk] == null)
                                            {
                                                for (int mm = 0; mm < 3; mm++)
                                                {
                                                    PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[mm].RemovePoint(kk);
                                                    for (int ii = 0; ii < PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[mm].Points.Count - 1; )
                                                    {
                                                        PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.CurveList[mm].Points[ii].X -= 1;
                                                        ii++;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    PagesGateway.BlePg.magnChart_.chartControl_.GraphPane.AxisChange();
                                }
                            });
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_QUA) > 0)
                        {

                            payloadDataStr += currentData.getOrientationString() + "\t";
                            offset += 6;
                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                            {
                                if (PagesGateway.BlePg.spaceChart_ != null && currentData.Quaternion != null)
                                {
                                    // Media3D.Quaternion takes x, y, z and then w, while
                                    // Quaternion stores the scalar part at index 0. Components 1
                                    // to 3 therefore go first and component 0 goes last.
                                    PagesGateway.BlePg.spaceChart_.ViewModel.Quaternion = new Media3D.Quaternion(currentData.Quaternion[1], currentData.Quaternion[2], currentData.Quaternion[3], currentData.Quaternion[0]);
                                }
                                if (PagesGateway.BlePg.quatChart_ != null)
                                {
                                    // The quaternion chart has four curves, so its window and null
                                    // cleanup loop over four curves instead of three.
                                    for (int chInd = 0; chInd < 4; chInd++)
                                    {
                                        if (PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count >= PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.XAxis.Scale.Max)
                                        {
                                            PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[chInd].RemovePoint(0);
                                            for (int jj = 0; jj < PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[chInd].Points.Count - 1; jj++)
                                            {
                                                PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[chInd].Points[jj].X -= 1;
                                            }
                                        }
                                    }

                                    PagesGateway.BlePg.quatChart_.PlotData(PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[0].Points.Count - 1, currentData.Quaternion);
                                    // Variables for display
                                    for (int jj = 0; jj < 4; jj++)
                                    {
                                        for (int kk = 0; kk < PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[jj].Points.Count; kk++)
                                        {
                                            if (PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[jj].Points[kk] == null)
                                            {
                                                for (int mm = 0; mm < 4; mm++)
                                                {
                                                    PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[mm].RemovePoint(kk);
                                                    for (int ii = 0; ii < PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[mm].Points.Count - 1; )
                                                    {
                                                        PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.CurveList[mm].Points[ii].X -= 1;
                                                        ii++;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    PagesGateway.BlePg.quatChart_.chartControl_.GraphPane.AxisChange();
                                }
                            });
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_SCS) > 0)
                        {
                            // Reads the 6-byte timestamp at the offset left by the fields decoded
                            // before it in this group.
                            var currentData_ = Muse_Utils.DataTypeTimestamp(tmpRawVal, offset);
                            payloadDataStr = currentData_.getTimestampString() + "\t";

                            offset += 6;
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_TH) > 0)
                        {
                            // The temperature and humidity helper reads at the running offset, so
                            // the fields that precede it must have added their 6 bytes first.
                            var currentData_ = Muse_Utils.DataTypeTempHum(tmpRawVal, offset);
                            payloadDataStr += currentData_.getTHString() + "\t";

                            offset += 6;
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_TP) > 0)
                        {
                            // Same rule for temperature and pressure: its position within the
                            // group depends on how many earlier fields are enabled in acqMode.
                            var currentData_ = Muse_Utils.DataTypeTempPress(tmpRawVal, offset);
                            payloadDataStr += currentData_.getTPString() + "\t";

                            offset += 6;
                        }

                        if ((acqMode & (uint)Muse_Utils.DataType.DATA_TYPE_ENC) > 0)
                        {
                            var currentData_ = Muse_Utils.DataTypeEncoder(tmpRawVal, offset, logData);
                            // Encoder samples are stored in encData only after a stream
                            // configuration reply has created the list; before that they are shown
                            // but not kept.
                            if (encData != null)
                            {
                                encData.Add(currentData_);
                            }
                            payloadDataStr += currentData_.getENCString() + "\t";

                            offset += 6;
                        }

                        // indexOffset moves to the next group; with 12-byte groups it goes 8, 20,
                        // 32, and so on.
                        indexOffset += packet_dimension;

                        // The message box shows one group at a time, and payloadDataStr is cleared
                        // afterwards so the next group starts from an empty string.
                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                        {
                            PagesGateway.BlePg.MessageBox.Text = payloadDataStr;
                        });

                        payloadDataStr = "";

                        // iterationCounter is static, so it counts groups across all node
                        // instances and is reset only by a stream configuration reply.
                        iterationCounter++;
                    }
                }
            }
        }
        #endregion

        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; the null-conditional skips the call when no
        /// listener is attached.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region accelerometer things

        /// <summary>
        /// Holds decoded offline samples. It is static, so all BLENode instances append to the same
        /// list, and the encoder decoding reads its last entry as the base for accumulation.
        /// </summary>
        public static List<Muse_Data> acquisitionList = new List<Muse_Data>();

        public static List<List<Muse_Data>> tempQueue = new List<List<Muse_Data>>();

        #endregion

        /// <summary>
        /// Static list shared by every node and handed to the live decoders for each group.
        /// </summary>
        public static List<Muse_Data> logData = new List<Muse_Data>();

        #region other handlers

        /// <summary>
        /// Counts data chunks in the current download. It is reset by the control reply and read by
        /// OnTimedEvent, which stops the timer once the count passes 28.
        /// </summary>
        private int packet_counter_data_ = 0; // Initialization
        private int logPktsPerPage_ = 0; // Initialization

        /// <summary>
        /// Total file size taken from the control reply. The page decoder compares received_bytes
        /// with it, both to size the last page and to end the offload.
        /// </summary>
        public int logFileSize_ = 0; // Initialization during log download

        // Raw acquisition list (offline download)
        public List<Tuple<ulong, byte[]>> acquisitionListRaw;

        // Offloading parameters
        public int num_of_pages = 0;
        /// <summary>
        /// Switches DataCharacteristic_ValueChanged between live decoding and page reassembly. It
        /// is set by the control reply and cleared once the whole file has been decoded.
        /// </summary>
        public bool enable_file_offload = false;
        /// <summary>
        /// Bytes per page, the first 8 of them header. The data handler decodes one page per 16
        /// chunks, and 16 chunks of 128 bytes make 2048.
        /// </summary>
        private int page_length = 2048;

        // Memory report
        public int num_of_files = 0;

        // Memory erase
        public bool empty_memory = false;

        // Stopwatch
        Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

        // Timestamp information
        private ulong currentTime_val;
        private ulong currentTimestamp;

        // Packet indexes
        private int packet_begin;
        private int packet_end;
        private int prev_packet_end;
        private int num_of_packets;

        // GUI enable
        private bool enableFileDownload = false;

        // Log modes enums
        public byte logMode = 0;

        // FW update
        private int total_NumberIteration_Upload = 0;
        /// <summary>
        /// Counts 128-byte firmware chunks already sent. It is reset to 0 at the end of every
        /// firmware-update reply.
        /// </summary>
        private int current_NumberIteration_Upload = 0;
        private int parity_upload = 0;

        // Timeout
        private int timeoutCounter = 0;
        
        // File Info iteration
        public bool enable_file_info_iteration = false;
        public int file_info_iterator = 0;

        private int logFilePackets_ = 0;
        
        // interval time estimation
        private int current_estimate_iterations = 0;
        private DateTime T1;
        private DateTime T4;

        // The list container for raw file offload
        public List<byte[]> file_offload_container = new List<byte[]>();

        // Number of chunks expected. One chunk is a pair of rx packet (128) plus its own ack packet
        public int num_of_chunks;

        // Flag that checks whether the file has been offloaded
        public bool end_of_file_offload = false;

        // Counter for download progress
        public int received_bytes = 0;

        // Help for downlaod SD page (as file)
        private int iteration_counter = 0;

        /// <summary>
        /// Static and replaced at the start of each download, so one node starting a download
        /// replaces the timer of any other node's download.
        /// </summary>
        private static Timer downloadTimer;

        /// <summary>
        /// Runs on a thread-pool thread when downloadTimer elapses. Each run adds one to
        /// timeoutCounter. At 10 it abandons the download, stops the timer and sends an idle-state
        /// command. Below 10 it stops the timer once more than 28 chunks have arrived, and
        /// otherwise sends a file-download request with arguments -1 and 1.
        /// </summary>
        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            timeoutCounter++;
            if (timeoutCounter >= 10)
            {
                // Reset everything
                enableFileDownload = false;
                timeoutCounter = 0;
                downloadTimer.Stop();

                byte[] messageData = Muse_Utils.Cmd_SetState(SystemState.STATE_IDLE, null);
                await SendMessage(messageData);
            }
            else
            {
                if (packet_counter_data_ > 28)
                {
                    downloadTimer.Stop();
                    downloadTimer.Enabled = false;
                }
                else
                {
                    int start = -1;
                    byte[] messageData = Muse_Utils.Cmd_MemoryFileDownload(start, 1);

                    await SendMessage(messageData);
                }
            }
        }

        /// <summary>
        /// Notify when the CMD character is changed. Manage the command state machine
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void CmdCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Replies are read as byte 0 destination, byte 1 length, byte 2 command code with the
            // read-response bit, and payload from byte 4. Each case acts only when byte 3 is zero,
            // and it reads fixed offsets, so the notification must be long enough for them.
            byte[] rawContent;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out rawContent);
            var raw = BitConverter.ToString(rawContent);
            raw = raw.Replace("-", " ");
            if (raw.Length != 0)
            {
                string[] resultString = raw.Split(whitespace);
                byte[] messageData = new byte[resultString.Length];
                for (int i = 0; i < resultString.Length; i++)
                {
                    int tempInt = Convert.ToInt16(resultString[i], 16);
                    messageData[i] = Convert.ToByte(tempInt);
                }

                // The raw hex dump is stored and shown before dispatch, so even an unsupported
                // command code appears in LblRead.
                cmd_raw_output_string = raw;
                if (PagesGateway.BlePg != null)
                {
                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                        return PagesGateway.BlePg.LblRead.Text = cmd_raw_output_string;
                    });
                }

                // Command code (the highest bit marks a read response)
                int commandCode = messageData[2] & 0x7F; // 0x7F = 127 = 1111111

                // A code byte of 0x82 gives command code 0x02 with the read bit set. A plain 0x02
                // is the same command without that bit, and the cases treat it as the reply to a
                // set.
                switch (commandCode)
                {
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_STATE: // Get / set current state
                        {
                            if (messageData[3] == 0)
                            {
                                // A read reply stores the state from byte 4 and shows its name.
                                // Without the read bit, a length byte of 9 means the reply carries
                                // the stream configuration, which resets the live counters.
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    mData.State = (SystemState)messageData[4];

                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblCurrentState.Text = Muse_Utils.GetDeviceStateString(messageData[4]);
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else if (messageData[1] == 9)
                                {
                                    // Stream configuration returned with the state change
                                    iterationCounter = 0;
                                    // A fresh encData for each stream, so encoder samples from a
                                    // previous stream are not mixed in.
                                    encData = new List<Muse_Data>();

                                    // Bytes 4 to 6 form a 24-bit resolution code; the fourth
                                    // buffer byte stays zero, so the code fits in the low 24 bits.
                                    byte[] value_ = new byte[4];
                                    Array.Copy(messageData, 4, value_, 0, 3);
                                    UInt32 mem_res = BitConverter.ToUInt32(value_, 0);
                                    full_scales = Muse_Utils.ExtractMEMSResolutions(mem_res);

                                    value_ = new byte[4];
                                    Array.Copy(messageData, 7, value_, 0, 3);
                                    // Bytes 7 to 9 hold the acquisition mode mask and byte 10
                                    // holds the frequency code. This acqMode then drives the
                                    // decoding of every following live packet.
                                    acqMode = BitConverter.ToUInt32(value_, 0);
                                    modeStr = Muse_Utils.ExtractMode(acqMode);
                                    current_acquisition_frequency = messageData[10];
                                    freqStr = Muse_Utils.ExtractFrequency(messageData[10]);
                                }
                            }

                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_DATE_TIME: // Get date time
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    byte[] value_ = new byte[4];
                                    Array.Copy(messageData, 4, value_, 0, 4);
                                    // Bytes 4 to 7 are a 32-bit count of seconds since the Unix
                                    // epoch, so 86400 shows one day after it. The text is shown in
                                    // UTC, because ToString does not convert it to local time.
                                    UInt32 seconds = BitConverter.ToUInt32(value_, 0);
                                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                    DateTime currentDateTime = dt.AddSeconds(seconds);

                                    if (PagesGateway.BlePg != null)
                                    {
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                        () => {
                                            return PagesGateway.BlePg.LblDateTime.Text = currentDateTime.ToString();
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_DFU_CONTROL: // FW update via Wireless
                        {
                            if (messageData[3] == 0)
                            {
                                // A frame with destination 0 and length 3 signals completion. Any
                                // other accepted reply starts sending the firmware image.
                                if (messageData[0] == 0x00 && messageData[1] == 0x03)
                                {
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = "UPDATE COMPLETED";
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else
                                {
                                    /* TRANSFERRING CONTROL */
                                    // Send next 128 bytes
                                    byte[] tempBuffer = new byte[128];
                                    // The loop sends full 128-byte chunks while more than one
                                    // chunk remains. For a 300-byte image it sends bytes 0 to 127
                                    // and 128 to 255, then stops because 256 is not less than 172.
                                    while (current_NumberIteration_Upload * 128 < PagesGateway.BlePg.fsBytesLength_ - 128)
                                    {
                                        /* SENDING PACKETS INSIDE A LOOP */
                                        Array.Copy(PagesGateway.BlePg.fsBytes_, current_NumberIteration_Upload * 128, tempBuffer, 0, 128);
                                        // Chunks go to the data characteristic without response,
                                        // so no acknowledgement from the device is awaited between
                                        // them.
                                        await SelectedCharacteristic_data.WriteValueAsync(tempBuffer.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                                        cmd_output_string = String.Format("{0}/{1}", current_NumberIteration_Upload * 128, PagesGateway.BlePg.fsBytesLength_);
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                        () => {
                                            return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                        },
                                        DispatcherPriority.Normal);
                                        current_NumberIteration_Upload++;
                                    }

                                    // The remainder goes out in a zeroed 128-byte buffer, so the
                                    // 44-byte tail of a 300-byte image is padded with 84 zeros.
                                    // When the length is a multiple of 128, the final full chunk
                                    // is sent here, because the loop stops one chunk early.
                                    int sizeLastPacket = PagesGateway.BlePg.fsBytesLength_ - current_NumberIteration_Upload * 128;
                                    if (sizeLastPacket > 0)
                                    {
                                        // Send last bytes
                                        tempBuffer = new byte[128];
                                        Array.Copy(PagesGateway.BlePg.fsBytes_, current_NumberIteration_Upload * 128, tempBuffer, 0, sizeLastPacket);
                                        await SelectedCharacteristic_data.WriteValueAsync(tempBuffer.AsBuffer(), GattWriteOption.WriteWithoutResponse);

                                        cmd_output_string = String.Format("{0}/{1}", current_NumberIteration_Upload * 128 + sizeLastPacket, PagesGateway.BlePg.fsBytesLength_);

                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(

                                        () => {
                                            return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                    tempBuffer = null;
                                }
                            }
                            cmd_raw_output_string = "";
                            // Resetting the counter means the next firmware-update reply sends the
                            // image again from byte 0.
                            current_NumberIteration_Upload = 0;
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_BATTERY_LEVEL: // Get battery level
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblBatteryCharge.Text = string.Format("{0} %", messageData[4]);
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }

                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_BATTERY_VOLTAGE: // Get battery voltage
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Bytes 4 and 5 are read as an unsigned 16-bit value and shown
                                    // with a millivolt unit, so 3700 shows as "3700 mV".
                                    ushort battery_voltage = BitConverter.ToUInt16(messageData, 4);
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblBatteryVoltage.Text = string.Format("{0} mV", battery_voltage);
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_FW_VERSION: // Get firmware version
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    string tempStr = "";
                                    // Byte 1 minus 2 gives the payload length, so a length byte of
                                    // 6 prints the four bytes at indices 4 to 7 in hex. The result
                                    // only goes to cmd_output_string; no label is set here.
                                    for (int i = 0; i < messageData[1] - 0x02; i++)
                                    {
                                        tempStr += messageData[i + 0x04].ToString("X") + " ";
                                    }
                                    cmd_output_string = tempStr;
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_FW: // Get firmware version
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    byte[] versionBytes = new byte[messageData[1] - 0x02];
                                    for (int i = 0; i < messageData[1] - 0x02; i++)
                                    {
                                        versionBytes[i] = messageData[i + 0x04];
                                    }
                                    // Null bytes become spaces before the split, and only the
                                    // first two words reach the label, so text such as "1.2 build
                                    // 7" shows as "1.2 build".
                                    cmd_output_string = System.Text.Encoding.UTF8.GetString(versionBytes).Replace('\0', ' ');

                                    var sArray = cmd_output_string.Split();
                                    var twoWords = sArray.Take(2);

                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblFirmwareVersion.Text = string.Join(" ", twoWords);
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_DEVICE_NAME_CHAR: // Get BLE name
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Reads a fixed 16 bytes from byte 4 as ASCII, so the
                                    // notification needs at least 20 bytes. Padding bytes remain
                                    // part of the name string.
                                    byte[] nameBytes = new byte[16];
                                    Array.Copy(messageData, 4, nameBytes, 0, 16);
                                    cmd_output_string = System.Text.Encoding.ASCII.GetString(nameBytes);
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblCurrentBLEName.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else
                                {
                                    cmd_output_string = "Ble name set!";
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_DEVICE_ID: // Get device id
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Bytes 4 to 7 are read as a 32-bit value and shown as eight
                                    // hex digits with leading zeros.
                                    uint temp_id = BitConverter.ToUInt32(messageData, 4);
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblDeviceId.Text = temp_id.ToString("X8");
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_MEMORY_STATUS:
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // When BLE.logUpdate is set, this reply starts a file listing.
                                    // The combo box is cleared, and one file-info request is sent
                                    // per file.
                                    if (BLE.logUpdate == true)
                                    {
                                        byte[] tempValue = new byte[2];
                                        Array.Copy(messageData, 5, tempValue, 0, 2);
                                        num_of_files = BitConverter.ToUInt16(tempValue, 0);

                                        if (PagesGateway.BlePg.comboBoxBleFile.Items.Count > 0)
                                        {
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                                            {
                                                PagesGateway.BlePg.comboBoxBleFile.Items.Clear();
                                            }, DispatcherPriority.Normal);
                                        }

                                        if (num_of_files > 0)
                                        {
                                            for (int i = 0; i < num_of_files; i++)
                                            {
                                                byte[] messageData_ble = Muse_Utils.Cmd_MemoryFileInfo(i);

                                                await SendMessage(messageData_ble);

                                                // Waits until the reply for file i has added its
                                                // entry before asking for the next file, polling
                                                // every 25 ms. This relies on that reply being
                                                // handled while this handler is suspended at the
                                                // delay, and the loop has no time limit.
                                                while (PagesGateway.BlePg.comboBoxBleFile.Items.Count != i + 1)
                                                {
                                                    await Task.Delay(25);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Byte 4 is free memory in percent and bytes 5 and 6 are
                                        // the file count, so 40 and 3 show "Free memory: 40%; Num
                                        // of files: 3".
                                        byte available_memory = messageData[4];
                                        byte[] tempValue = new byte[2];
                                        Array.Copy(messageData, 5, tempValue, 0, 2);
                                        num_of_files = BitConverter.ToUInt16(tempValue, 0);
                                        cmd_output_string = "Free memory: " + available_memory + "%; Num of files: " + num_of_files.ToString();

                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                        () => {
                                            return PagesGateway.BlePg.LblMemoryControl.Text = cmd_output_string;
                                        },
                                        DispatcherPriority.Normal);

                                    }
                                }
                                else
                                {
                                    // A reply without the read bit clears the memory label, the
                                    // file info text, the message box and the file list, in that
                                    // order.
                                    cmd_output_string = "";
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblMemoryControl.Text = cmd_output_string;
                                    });

                                    // Clean memory list and reset combobox
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.FileInfo = cmd_output_string;
                                    });

                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                    });

                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () =>
                                    {
                                        return PagesGateway.BlePg.comboBoxBleFile.SelectedValue = cmd_output_string;
                                    });

                                    if (PagesGateway.BlePg.comboBoxBleFile.Items.Count > 0)
                                    {
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                                        {
                                            PagesGateway.BlePg.comboBoxBleFile.Items.Clear();
                                        }, DispatcherPriority.Normal);
                                    }
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_MEMORY_WRITE_FILE:
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    if (BLE.logUpdate == true)
                                    {
                                        // The file timestamp is 5 bytes from byte 4, read as
                                        // milliseconds after the reference epoch and formatted day
                                        // first with a 24-hour clock.
                                        byte[] timestampBytes = new byte[8];
                                        Array.Copy(messageData, 4, timestampBytes, 0, 5);
                                        ulong currentTime_val = BitConverter.ToUInt64(timestampBytes, 0);
                                        currentTime_val += (reference_epoch) * (1000);

                                        // The task ends once the entry has been added, not when
                                        // the add is queued, so the count check below sees it.
                                        var allTasks = new List<Task>
                                        {
                                            Task.Run(() => PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                                () => {
                                                    return PagesGateway.BlePg.comboBoxBleFile.Items.Add(DateTimeOffset.FromUnixTimeMilliseconds((long)currentTime_val).DateTime.ToString("dd/MM/yyyy HH:mm:ss"));
                                                },
                                                DispatcherPriority.Normal).Task)
                                         };

                                        try
                                        {
                                            // Blocking on Wait means the entry has been added
                                            // before the count check below. The entries therefore
                                            // appear in the same order as the requests sent by the
                                            // listing loop.
                                            Task.WhenAll(allTasks).Wait();
                                        }
                                        catch { }

                                        // Once the list holds num_of_files entries the listing is
                                        // finished. logUpdate is cleared so that later file-info
                                        // replies take the else branch.
                                        if (PagesGateway.BlePg.comboBoxBleFile.Items.Count == num_of_files)
                                        {
                                            BLE.logUpdate = false;
                                        }

                                    }
                                    else
                                    {
                                        byte[] timestampBytes = new byte[8];
                                        Array.Copy(messageData, 4, timestampBytes, 0, 5);
                                        UInt64 currentTime_val = BitConverter.ToUInt64(timestampBytes, 0);
                                        currentTime_val += (reference_epoch) * (1000);

                                        // Here only byte 9 forms the resolution code, bytes 10 to
                                        // 12 hold the mode and byte 13 the frequency. The
                                        // full_scales and acqMode set here are the values the page
                                        // decoder uses, so a file's info must be read before its
                                        // offload starts.
                                        byte[] value_ = new byte[4];
                                        Array.Copy(messageData, 9, value_, 0, 1);
                                        UInt32 mem_res_out = BitConverter.ToUInt32(value_, 0);
                                        full_scales = Muse_Utils.ExtractMEMSResolutions(mem_res_out);

                                        value_ = new byte[4];
                                        Array.Copy(messageData, 10, value_, 0, 3);
                                        acqMode = BitConverter.ToUInt32(value_, 0);
                                        modeStr = Muse_Utils.ExtractMode(acqMode);
                                        freqStr = Muse_Utils.ExtractFrequency(messageData[13]);

                                        fileTimestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)currentTime_val).DateTime;

                                        // While a file is being read, its details are stored but
                                        // not shown.
                                        if (BLE.readFile == false)
                                        {
                                            cmd_output_string = "Timestamp: " + fileTimestamp.ToString("dd/MM/yyyy HH:mm:ss") + ";\n"
                                                + "Mode: " + modeStr + ";\nFreq: " + freqStr + ";\nAxl FS: "
                                                                        + full_scales.axl_fsStr + "- " + "Gyr FS: " + full_scales.gyr_fsStr + "- " + "Mag FS: " + full_scales.mag_fsStr + "- " + "Hdr FS: " + full_scales.hdr_fsStr;
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                            () =>
                                            {
                                                return PagesGateway.BlePg.LblCurrentFileInfo.Text = cmd_output_string;
                                            },
                                            DispatcherPriority.Normal);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_MEMORY_FILE_CONTROL:
                        {
                            if (messageData[3] == 0)
                            {
                                // From here on, data notifications go to the page decoder. The
                                // container is replaced so that chunks left from an earlier
                                // transfer are not reused.
                                enable_file_offload = true;
                                file_offload_container = new List<byte[]>();

                                byte[] tempValue = new byte[sizeof(Int32)];
                                Array.Copy(messageData, 4, tempValue, 0, sizeof(Int32));
                                // Bytes 4 to 7 give the file size in bytes, the value that ends
                                // the offload.
                                logFileSize_ = BitConverter.ToInt32(tempValue, 0);

                                // Opening control
                                num_of_pages = logFileSize_ / page_length;
                                // num_of_pages counts whole 2048-byte pages only, so a 5000-byte
                                // file gives 2. num_of_chunks rounds up over 128-byte chunks and
                                // gives 40 for the same file.
                                num_of_chunks = (int)Math.Ceiling(logFileSize_ / (256 / 2.0f));

                                packet_counter_data_ = 0; // first packet (0, 1)
                                iteration_counter = 0;

                                acquisitionListRaw = new List<Tuple<ulong, byte[]>>();

                                // Restart from handshalking
                                enableFileDownload = true;
                                timeoutCounter = 0;

                                // Create a timer with a two second interval.
                                downloadTimer = new System.Timers.Timer();
                                // downloadTimer is static and replaced on each download. With AutoReset
                                // false it fires once, 2 s after being enabled, and fires again
                                // only if it is re-enabled.
                                downloadTimer.Interval = 2000;

                                // Hook up the Elapsed event for the timer. 
                                downloadTimer.Elapsed += OnTimedEvent;

                                downloadTimer.AutoReset = false;
                                downloadTimer.Enabled = true;

                                // Acknowledges the control reply with a 20-byte frame holding
                                // destination 0, length 1 and the command code, with the rest
                                // zero. It is the same frame the data handler sends after each
                                // decoded page.
                                byte[] buffer = new byte[20];
                                buffer[0x00] = 0x00;
                                buffer[0x01] = 0x01;
                                buffer[0x02] = (byte)(Muse_Utils.Muse_CommandList.CMD_MEMORY_FILE_CONTROL);
                                await SelectedCharacteristic_cmd.WriteValueAsync(buffer.AsBuffer());
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_ACQ_6DOF_FS: // Get / set full scales
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    byte[] value_ = new byte[4];
                                    // Three bytes from byte 4 form the resolution code. It
                                    // replaces full_scales for both live and offline decoding and
                                    // is shown as four full-scale strings.
                                    Array.Copy(messageData, 4, value_, 0, 3);
                                    UInt32 mem_res = BitConverter.ToUInt32(value_, 0);
                                    full_scales = Muse_Utils.ExtractMEMSResolutions(mem_res);

                                    cmd_output_string = full_scales.axl_fsStr + "; " + full_scales.gyr_fsStr + "; " + full_scales.mag_fsStr + "; " + full_scales.hdr_fsStr;
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.Lbl6DOFFS.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else
                                {
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = "Full Scales correctly set";
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_LOG_STATUS: // Get / set log mode and frequency
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Bytes 4 to 6 form the mode mask and byte 7 the frequency
                                    // code. Like the other mode replies, this replaces acqMode for
                                    // decoding that follows.
                                    byte[] value_ = new byte[4];
                                    Array.Copy(messageData, 4, value_, 0, 3);
                                    acqMode = BitConverter.ToUInt32(value_, 0);

                                    modeStr = Muse_Utils.ExtractMode(acqMode);
                                    freqStr = Muse_Utils.ExtractFrequency(messageData[7]);
                                    cmd_output_string = modeStr + "; " + freqStr + "; ";
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblGetLogMode.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else
                                {
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = "Log mode and frequency correctly set";
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_GET_CAL_PARA: // Get calibration Matrix
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Each read reply carries one column as three 32-bit floats in
                                    // bytes 4 to 15. While fewer than four columns have been
                                    // handled, the column is stored at (calibColCounter - 1) * 3
                                    // and the next column is requested.
                                    if (enableDownloadCalibration == true && calibColCounter < 4)
                                    {
                                        byte[] tempVal = new byte[12];
                                        Array.Copy(messageData, 4, tempVal, 0, 12);
                                        for (int i = 0; i < 12 / 4; i++)
                                        {
                                            byte[] temp = new byte[4];
                                            Array.Copy(tempVal, i * 4, temp, 0, 4);
                                            calibResult[i + (calibColCounter - 1) * 3] = BitConverter.ToSingle(temp, 0);
                                        }

                                        byte[] msg = new byte[20];

                                        // The matrix selector is a UI control, so the request is
                                        // built on the UI thread and sent after the dispatcher
                                        // call returns.
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                                        {
                                            msg = Muse_Utils.Cmd_GetCalibrationMatrix((byte)PagesGateway.BlePg.CBCalibMatrix.SelectedIndex, (byte)calibColCounter);
                                        },
                                        DispatcherPriority.Normal);
                                        // The counter advances before sending, so the reply to a
                                        // request for column c is stored at indices 3c to 3c+2.
                                        calibColCounter++;
                                        await SendMessage(msg);
                                    }
                                    else
                                    {
                                        if (calibColCounter == 4)
                                        {
                                            byte[] tempVal = new byte[12];
                                            Array.Copy(messageData, 4, tempVal, 0, 12);
                                            for (int i = 0; i < 12 / 4; i++)
                                            {
                                                byte[] temp = new byte[4];
                                                Array.Copy(tempVal, i * 4, temp, 0, 4);
                                                calibResult[i + (calibColCounter - 1) * 3] = BitConverter.ToSingle(temp, 0);
                                            }

                                            string message = "Device Calibration Parameters";
                                            // Printed as three rows of four: row r lists indices
                                            // r, r+3, r+6 and r+9, so each stored column appears
                                            // as a printed column.
                                            string calibration = calibResult[0] + " " + calibResult[3] + " " + calibResult[6] + " " + calibResult[9] + "\n" +
                                                                calibResult[1] + " " + calibResult[4] + " " + calibResult[7] + " " + calibResult[10] + "\n" +
                                                                calibResult[2] + " " + calibResult[5] + " " + calibResult[8] + " " + calibResult[11];

                                            // Yes leads to a folder dialog and the file write. No
                                            // or Cancel clear the counter and calibResult; the
                                            // lines after this block clear them in every case
                                            // anyway.
                                            if (System.Windows.Forms.MessageBox.Show(calibration + "\n\n" + "Save it?", message,
                                                     System.Windows.Forms.MessageBoxButtons.YesNoCancel) == System.Windows.Forms.DialogResult.Yes)
                                            {
                                                await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                                async () => {
                                                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                                                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                                    {
                                                        string sSelectedPath = dialog.SelectedPath;
                                                        if (sSelectedPath == "")
                                                        {
                                                            return;
                                                        }
                                                        sSelectedPath += "\\";
                                                        string sOutputPath = sSelectedPath + "\\Calibration.txt";
                                                        bool bOverwrite = true;
                                                        if (System.IO.File.Exists(sOutputPath))
                                                        {
                                                            if (System.Windows.Forms.MessageBox.Show("The file already exists. Overwrite it?",
                                                                            "File already exists", System.Windows.Forms.MessageBoxButtons.YesNo,
                                                                            System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
                                                            {
                                                                bOverwrite = false;
                                                            }
                                                        }

                                                        if (bOverwrite == true)
                                                        {
                                                            // A StreamWriter opened on a path replaces any
                                                            // existing file, which is why overwriting is
                                                            // confirmed first. The text was built before
                                                            // calibResult is cleared, so the file is unaffected
                                                            // by that clearing.
                                                            System.IO.StreamWriter outputFile = new System.IO.StreamWriter(sOutputPath);

                                                            outputFile.Write(calibration);
                                                            Thread.Sleep(1000);

                                                            outputFile.Close();
                                                        }
                                                    }
                                                },
                                                DispatcherPriority.Normal);
                                            }
                                            else
                                            {
                                                calibColCounter = 0;
                                                calibResult = null;
                                            }
                                        }
                                        // Reached after the fourth column, or when no download is
                                        // active. It resets the exchange, so a later download must
                                        // set the flag, the counter and the array again.
                                        enableDownloadCalibration = false;
                                        calibColCounter = 0;
                                        calibResult = null;
                                    }
                                }
                                else
                                {
                                    // A reply without the read bit acknowledges a written column.
                                    // While uploading with fewer than four columns done, the next
                                    // column is sent from calibResult using the current counter,
                                    // and then the counter advances.
                                    if (enableUploadCalibration == true && calibColCounter < 4)
                                    {
                                        byte[] msg = new byte[20];
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                                        {
                                            msg = Muse_Utils.Cmd_SetCalibrationMatrix((byte)PagesGateway.BlePg.CBCalibMatrix.SelectedIndex, (byte)calibColCounter, calibResult);
                                        },
                                        DispatcherPriority.Normal);

                                        calibColCounter++;
                                        await SendMessage(msg);
                                    }
                                    else
                                    {
                                        enableUploadCalibration = false;
                                        calibColCounter = 0;
                                        calibResult = null;
                                    }
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_SET_USER_CFG: // Get / set device configuration
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Only bytes 4 and 5 form the configuration mask: bit 0
                                    // reports standby and bit 1 reports circular memory. Each
                                    // button then offers the opposite action, so mask 0x01 shows
                                    // "Disable Standby" and "Enable Circular".
                                    byte[] tmpMode = new byte[4];
                                    Array.Copy(messageData, 4, tmpMode, 0, 2);
                                    UInt32 mode = BitConverter.ToUInt32(tmpMode, 0);
                                    if ((mode & 0x01) > 0)
                                    {
                                        PagesGateway.BlePg.enable_standby = false;
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                            return PagesGateway.BlePg.BtnStandby.Content = "Disable Standby";
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                    else
                                    {
                                        PagesGateway.BlePg.enable_standby = true;
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                            return PagesGateway.BlePg.BtnStandby.Content = "Enable Standby";
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                    if ((mode & 0x02) > 0)
                                    {
                                        PagesGateway.BlePg.set_circular = false;
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                            return PagesGateway.BlePg.BtnMemoryBuffer.Content = "Disable Circular";
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                    else
                                    {
                                        PagesGateway.BlePg.set_circular = true;
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                            return PagesGateway.BlePg.BtnMemoryBuffer.Content = "Enable Circular";
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                }
                                else
                                {
                                    // An acknowledged set flips only the settings the page marked
                                    // as changed, then clears those marks so the next
                                    // acknowledgement does not flip them again.
                                    if (PagesGateway.BlePg.standby_changed)
                                    {
                                        if (PagesGateway.BlePg.enable_standby == true)
                                        {
                                            PagesGateway.BlePg.enable_standby = false;
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                                return PagesGateway.BlePg.BtnStandby.Content = "Disable Standby";
                                            },
                                            DispatcherPriority.Normal);
                                        }
                                        else
                                        {
                                            PagesGateway.BlePg.enable_standby = true;
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                                return PagesGateway.BlePg.BtnStandby.Content = "Enable Standby";
                                            },
                                            DispatcherPriority.Normal);
                                        }
                                        PagesGateway.BlePg.standby_changed = false;
                                    }
                                    if (PagesGateway.BlePg.memory_changed)
                                    {
                                        if (PagesGateway.BlePg.set_circular)
                                        {
                                            PagesGateway.BlePg.set_circular = false;
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                                return PagesGateway.BlePg.BtnMemoryBuffer.Content = "Disable Circular";
                                            },
                                            DispatcherPriority.Normal);
                                        }
                                        else
                                        {
                                            PagesGateway.BlePg.set_circular = true;
                                            await PagesGateway.BlePg.Dispatcher.InvokeAsync(() => {
                                                return PagesGateway.BlePg.BtnMemoryBuffer.Content = "Enable Circular";
                                            },
                                            DispatcherPriority.Normal);
                                        }
                                        PagesGateway.BlePg.memory_changed = false;
                                    }
                                    cmd_output_string = "User Configuration updated.";
                                    if (PagesGateway.BlePg != null)
                                    {
                                        await PagesGateway.BlePg.Dispatcher.InvokeAsync(() =>
                                        {
                                            return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                        },
                                        DispatcherPriority.Normal);
                                    }
                                }
                            }
                            break;
                        }
                    case (byte)Muse_Utils.Muse_CommandList.CMD_SET_TH_THRESHOLDS: // Get / set log thresholds
                        {
                            if (messageData[3] == 0)
                            {
                                if ((messageData[2] & 0x80) > 0)
                                {
                                    // Two 32-bit floats are read, the first threshold from bytes 4
                                    // to 7 and the second from bytes 8 to 11, reusing one 4-byte
                                    // buffer.
                                    byte[] tmpValue = new byte[sizeof(float)];
                                    Array.Copy(messageData, 4, tmpValue, 0, sizeof(float));
                                    float th_1_ = BitConverter.ToSingle(tmpValue, 0);
                                    Array.Copy(messageData, 8, tmpValue, 0, sizeof(float));
                                    float th_2_ = BitConverter.ToSingle(tmpValue, 0);

                                    cmd_output_string = "Thr 1: " + th_1_ + " [dps] - " + "Thr 2: " + th_2_ + " [mg]";

                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.LblThresholdsOutput.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                                else
                                {
                                    cmd_output_string = "Conditional Log Thresholds updated.";
                                    await PagesGateway.BlePg.Dispatcher.InvokeAsync(
                                    () => {
                                        return PagesGateway.BlePg.MessageBox.Text = cmd_output_string;
                                    },
                                    DispatcherPriority.Normal);
                                }
                            }
                            break;
                        }
                    // Other command codes are ignored here, though their raw dump has already been
                    // shown in LblRead.
                    default:
                        // Unsupported functionality....
                        break;
                }
            }
        }
        #endregion
    }
}
