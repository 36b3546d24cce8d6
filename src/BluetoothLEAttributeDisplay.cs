using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace MuseV3Viewer
{
    /// <summary>
    /// Wraps a GATT service or characteristic for the collections a BLENode is built from; the
    /// member that was not given stays null.
    /// </summary>
    public class BluetoothLEAttributeDisplay
    {
        public GattDeviceService service;
        public GattCharacteristic characteristic;

        public BluetoothLEAttributeDisplay(GattDeviceService service)
        {
            this.service = service;
        }

        public BluetoothLEAttributeDisplay(GattCharacteristic characteristic)
        {
            this.characteristic = characteristic;
        }
    }
}
