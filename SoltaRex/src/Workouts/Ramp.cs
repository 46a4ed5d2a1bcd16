// Ramp: a ZWO workout element whose power runs linearly from PowerLow to PowerHigh; the base of
// Warmup and Cooldown.
using System;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("Ramp")]
    public class Ramp : WorkoutItem
    {
        /// <summary>
        /// Start power, as a fraction of FTP.
        /// </summary>
        [XmlAttribute("PowerLow")]
        public float PowerLow { get; set; }

        /// <summary>
        /// End power, as a fraction of FTP.
        /// </summary>
        [XmlAttribute("PowerHigh")]
        public float PowerHigh { get; set; }

        /// <summary>
        /// Power zone used when no power is given.
        /// </summary>
        [XmlAttribute("Zone")]
        public int Zone { get; set; }

        public override void CheckMissingPower()
        {
            if (PowerLow == 0 && PowerHigh == 0)
            {
                PowerLow = Workout.GetPowerPctFromZone(Zone);
                PowerHigh = PowerLow;
            }
        }

        public override WorkoutSegment GetSegment(long previousSegmentEndDuration)
        {
            return new WorkoutSegment
            {
                StartTargetPower = (ushort)Math.Round(PowerLow * Config.UserFTP),
                EndTargetPower = (ushort)Math.Round(PowerHigh * Config.UserFTP),
                TargetCadence = Cadence,
                StartDurationValue = previousSegmentEndDuration,
                EndDurationValue = previousSegmentEndDuration + (long)Duration,
                DurationValue = (long)Duration,
                Type = GetSegmentType(),
                Notes = GetSegmentMessages()
            };
        }

        public override WorkoutSegmentType GetSegmentType()
        {
            return WorkoutSegmentType.Ramp;
        }
    }
}
