// Controller with keys on the vendor key service; BLEReceiver raises its key events.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class ControllerDevice : BLEBaseDevice
    {
        public override byte DeviceType => 0x10;

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByServiceUUID = { ServiceFactory.GamePadService_UUID }
            };
        }
    }
}
