// SteadyState: a ZWO workout element held at one power.
using System;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("SteadyState")]
    public class SteadyState : WorkoutItem
    {
        /// <summary>
        /// Power, as a fraction of FTP.
        /// </summary>
        [XmlAttribute("Power")]
        public float Power { get; set; }

        /// <summary>
        /// Power zone used when no power is given.
        /// </summary>
        [XmlAttribute("Zone")]
        public int Zone { get; set; }

        /// <summary>
        /// A Power of 0 counts as missing, so a file giving only Zone gets that zone's fraction of
        /// FTP; GetSegment reads Power, so without this the target would be 0 W.
        /// </summary>
        public override void CheckMissingPower()
        {
            if (Power == 0)
            {
                Power = Workout.GetPowerPctFromZone(Zone);
            }
        }

        public override WorkoutSegment GetSegment(long previousSegmentEndDuration)
        {
            // Power is a fraction of FTP: 0.75 with a UserFTP of 200 gives 150 W, which is used
            // for both ends, so the target stays flat.
            ushort power = (ushort)Math.Round(Power * Config.UserFTP);
            // The segment spans Duration seconds from the previous end: 300 after a segment ending
            // at 600 gives 600 to 900, with fractional seconds cut off.
            return new WorkoutSegment
            {
                StartTargetPower = power,
                EndTargetPower = power,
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
            return WorkoutSegmentType.Steady;
        }
    }
}
