// Heart rate monitor on the Heart Rate Service.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class HeartRateDevice : BLEBaseDevice
    {
        public override byte DeviceType => 0x78;

        private HeartRateService Hrs => ReadyService<HeartRateService>(ServiceFactory.HeartRateService_UUID);

        /// <summary>
        /// Heart rate in bpm, valid when HasHeartRate.
        /// </summary>
        public int HeartRate => Hrs?.HeartRate ?? 0;
        public bool HasHeartRate => Hrs?.HasHeartRate ?? false;

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByServiceUUID = { ServiceFactory.HeartRateService_UUID }
            };
        }
    }
}
