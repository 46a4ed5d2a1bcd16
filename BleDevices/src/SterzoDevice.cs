/*
 * Reads the steering angle and raw value from the device's steering service, which it looks up
 * through the base device. It returns an invalid-angle sentinel until that service exists and is
 * ready, and builds the filter used to find such devices.
 */
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class SterzoDevice : BLEBaseDevice
    {
        public override byte DeviceType
        {
            get
            {
                return 84;
            }
        }

        public float Angle
        {
            get
            {
                BLEBaseService service = GetService(ServiceFactory.SterzoService_UUID);
                // The cast happens only after the service is found and ready, so callers must
                // check for the sentinel value.
                if (service != null && service.IsReady)
                    return ((SterzoService)service).Angle;
                return SterzoService.INVALID_STEERING_ANGLE;
            }
        }

        public int RawValue
        {
            get
            {
                BLEBaseService service = GetService(ServiceFactory.SterzoService_UUID);
                if (service != null && service.IsReady)
                    return ((SterzoService)service).RawValue;
                // Falls back to the same sentinel as Angle.
                return SterzoService.INVALID_STEERING_ANGLE;
            }
        }

        public override DeviceFilter BuildDeviceFilter()
        {
            // The filter carries both the name and the steering service UUID.
            return new DeviceFilter()
            {
                ByName = "STERZO",
                ByServiceUUID = { ServiceFactory.SterzoService_UUID }
            };
        }
    }
}
