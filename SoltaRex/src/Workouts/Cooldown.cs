/*
 * A cooldown is a ramp whose power falls: missing power values are filled in around the zone's
 * power, and the two ends are put in descending order.
 */
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("Cooldown")]
    public class Cooldown : Ramp
    {
        public override WorkoutSegmentType GetSegmentType()
        {
            return WorkoutSegmentType.Cooldown;
        }

        public override void CheckMissingPower()
        {
            // When both values are zero they are derived from the zone; with a zone power of 0.6
            // this gives PowerLow 0.675 and PowerHigh 0.525.
            if (PowerLow == 0 && PowerHigh == 0)
            {
                PowerLow = Workout.GetPowerPctFromZone(Zone) + 0.075f;
                PowerHigh = Workout.GetPowerPctFromZone(Zone) - 0.075f;
            }
            // The swap keeps PowerLow at or above PowerHigh, so the ramp runs from the higher
            // power down to the lower.
            if (PowerLow < PowerHigh)
            {
                var powerLow = PowerLow;
                PowerLow = PowerHigh;
                PowerHigh = powerLow;
            }
        }
    }
}
