// Warmup: a ZWO workout element, a ramp that rises from PowerLow to PowerHigh.
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("Warmup")]
    public class Warmup : Ramp
    {
        public override WorkoutSegmentType GetSegmentType()
        {
            return WorkoutSegmentType.Warmup;
        }

        public override void CheckMissingPower()
        {
            if (PowerLow == 0 && PowerHigh == 0)
            {
                // With no power given, the segment is built around the zone's power, starting
                // 0.075 below it and ending 0.075 above, so it rises.
                PowerLow = Workout.GetPowerPctFromZone(Zone) - 0.075f;
                PowerHigh = Workout.GetPowerPctFromZone(Zone) + 0.075f;
            }
            // A warmup always runs from low to high, so a falling pair read from the file is
            // swapped.
            if (PowerLow > PowerHigh)
            {
                var powerLow = PowerLow;
                PowerLow = PowerHigh;
                PowerHigh = powerLow;
            }
        }
    }
}
