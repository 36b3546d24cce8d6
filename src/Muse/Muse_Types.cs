namespace _talravo.Muse
{
    /// <summary>
    /// Firmware upload progress: value is a percentage, state false when a packet was refused.
    /// </summary>
    public delegate void Muse_packetUploaded(object sender, int value, bool state);

    /// <summary>
    /// File download progress as a percentage.
    /// </summary>
    public delegate void Muse_pageDownloaded(object sender, int value);

    /// <summary>
    /// Last known data of a device.
    /// </summary>
    public class Data_Typedef
    {
        public Muse_HW.SystemState State;
    }

    public enum Calibration_Type
    {
        calTypeNone,
        calTypeCustom
    }
}
