namespace _talravo.Muse
{
    /// <summary>
    /// One decoded sample; a field is null when its sensor is not in the acquisition mode.
    /// </summary>
    public class Muse_Data
    {
        /// <summary>
        /// Milliseconds since 1970.
        /// </summary>
        public ulong Timestamp;
        public float[] Gyro;
        public float[] Axl;
        public float[] Magn;
        public float[] HDR_Axl;
        /// <summary>
        /// w, i, j, k.
        /// </summary>
        public float[] Quaternion = new float[4];
        public float[] TH;
        public float[] TP;
        public int[] Range;
        public int[] ENC;

        public string getTimestampString() { return Timestamp.ToString(); }
        public string getGyroString() { return string.Join("\t", Gyro); }
        public string getAXLString() { return string.Join("\t", Axl); }
        public string getMagnString() { return string.Join("\t", Magn); }
        public string getHDRAXLString() { return string.Join("\t", HDR_Axl); }
        public string getOrientationString() { return string.Join("\t", Quaternion); }
        /// <summary>
        /// Temperature and the second value only, as the file headers name two columns; the file
        /// decodes hand TH and TP a three-value array.
        /// </summary>
        public string getTHString() { return TH[0] + "\t" + TH[1]; }
        public string getTPString() { return TP[0] + "\t" + TP[1]; }
        public string getRangeString() { return string.Join("\t", Range); }
        public string getENCString() { return string.Join("\t", ENC); }
    }
}
