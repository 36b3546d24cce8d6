/*
 * Holds one reading: a DateTime tick and a single float value, both settable.
 */
using _talravo.Muse;
using System;

namespace MuseV3Viewer
{
    public class AxlReading
    {
        public DateTime AxlTick { get; set; }
        public float Axl_X { get; set; }
    }
}
