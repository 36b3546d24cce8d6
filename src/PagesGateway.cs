/*
 * Static slots that hold one BLE window and one USB window for shared access.
 */
namespace MuseV3Viewer
{
    class PagesGateway
    {
        public static BLE BlePg { get; set; }
        public static USB UsbPg { get; set; }
    }
}
