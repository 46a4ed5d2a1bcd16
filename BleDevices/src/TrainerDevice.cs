// Smart trainer on the Fitness Machine Service, with the vendor road feel.
using Ble.Devices.Services;

namespace Ble.Devices
{
    public class TrainerDevice : BLEBaseDevice
    {
        public override byte DeviceType => 0x11;

        private FitnessMachineService Ftms => ReadyService<FitnessMachineService>(ServiceFactory.FitnessMachineService_UUID);

        /// <summary>
        /// Power in W, cadence in rpm and speed in m/s; valid when the matching HasX is true.
        /// </summary>
        public int Power => Ftms?.Power ?? 0;
        public float Cadence => Ftms?.Cadence ?? 0;
        public float Speed => Ftms?.Speed ?? 0;
        public bool HasPower => Ftms?.HasPower ?? false;
        public bool HasCadence => Ftms?.HasCadence ?? false;
        public bool HasSpeed => Ftms?.HasSpeed ?? false;

        /// <summary>
        /// ERG mode: holds this power in W. False when not sent.
        /// </summary>
        public bool SetTargetPower(int watts)
        {
            return Ftms?.SetTargetPower(watts) ?? false;
        }

        /// <summary>
        /// Simulation mode: sets the grade in percent. False when not sent.
        /// </summary>
        public bool SetGrade(float percent)
        {
            return Ftms?.SetGrade(percent) ?? false;
        }

        /// <summary>
        /// Sets the road surface vibration. False when not sent.
        /// </summary>
        public bool SetRoadFeel(RoadFeel feel)
        {
            return ReadyService<RoadFeelService>(ServiceFactory.RoadFeelService_UUID)?.SetRoadFeel(feel) ?? false;
        }

        public override DeviceFilter BuildDeviceFilter()
        {
            return new DeviceFilter()
            {
                ByServiceUUID = { ServiceFactory.FitnessMachineService_UUID }
            };
        }
    }
}
