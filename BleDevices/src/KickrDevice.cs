// KICKR: the smart trainer plus native gearing through the vendor gear ratio service.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class KickrDevice : TrainerDevice
    {
        public override byte DeviceType => 0x60;

        /// <summary>
        /// Sets the gear ratio (chainring teeth / sprocket teeth). False when not sent.
        /// </summary>
        public bool SetGearRatio(float ratio)
        {
            return ReadyService<GearService>(ServiceFactory.GearService_UUID)?.SetGearRatio(ratio) ?? false;
        }

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByName = "KICKR",
                ByServiceUUID = { ServiceFactory.GearService_UUID }
            };
        }
    }
}
