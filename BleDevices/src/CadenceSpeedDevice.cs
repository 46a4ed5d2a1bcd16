// Cadence and/or speed sensor on the Cycling Speed and Cadence Service.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class CadenceSpeedDevice : BLEBaseDevice
    {
        private CyclingSpeedCadenceService Csc => ReadyService<CyclingSpeedCadenceService>(ServiceFactory.CyclingSpeedCadenceService_UUID);

        /// <summary>
        /// Speed sensor (0x7B) when it supports wheel revolutions only, otherwise cadence sensor (0x7A).
        /// </summary>
        public override byte DeviceType => (byte)((GetService(ServiceFactory.CyclingSpeedCadenceService_UUID) as CyclingSpeedCadenceService)?.Features == 1 ? 0x7B : 0x7A);

        /// <summary>
        /// Cadence in rpm and speed in m/s, valid when the matching HasX is true.
        /// </summary>
        public float Cadence => Csc?.Cadence ?? 0;
        public float Speed => Csc?.Speed ?? 0;
        public bool HasCadence => Csc?.HasCadence ?? false;
        public bool HasSpeed => Csc?.HasSpeed ?? false;

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByServiceUUID = { ServiceFactory.CyclingSpeedCadenceService_UUID }
            };
        }
    }
}
