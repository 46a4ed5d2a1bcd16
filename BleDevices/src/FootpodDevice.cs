// Running footpod on the Running Speed and Cadence Service.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class FootpodDevice : BLEBaseDevice
    {
        public override byte DeviceType => 0x7C;

        private RunningSpeedCadenceService Rsc => ReadyService<RunningSpeedCadenceService>(ServiceFactory.RunningSpeedCadenceService_UUID);

        /// <summary>
        /// Speed in m/s and cadence in steps per minute, valid when HasSpeed / HasCadence.
        /// </summary>
        public float Speed => Rsc?.Speed ?? 0;
        public int Cadence => Rsc?.Cadence ?? 0;
        public bool HasSpeed => Rsc?.HasMeasurement ?? false;
        public bool HasCadence => Rsc?.HasMeasurement ?? false;

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByServiceUUID = { ServiceFactory.RunningSpeedCadenceService_UUID }
            };
        }
    }
}
