// IntervalsT: a ZWO workout element of Repeat work (On) and rest (Off) blocks.
using System;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("IntervalsT")]
    public class IntervalsT : WorkoutItem
    {
        [XmlAttribute("Repeat")]
        public byte Repeat { get; set; } = 1;

        /// <summary>
        /// Work block length in seconds.
        /// </summary>
        [XmlAttribute("OnDuration")]
        public float OnDuration { get; set; }

        /// <summary>
        /// Rest block length in seconds.
        /// </summary>
        [XmlAttribute("OffDuration")]
        public float OffDuration { get; set; }

        /// <summary>
        /// Work power, as a fraction of FTP.
        /// </summary>
        [XmlAttribute("OnPower")]
        public float OnPower { get; set; }

        /// <summary>
        /// Rest power, as a fraction of FTP.
        /// </summary>
        [XmlAttribute("OffPower")]
        public float OffPower { get; set; }

        /// <summary>
        /// Rest cadence in rpm, 0 for none.
        /// </summary>
        [XmlAttribute("CadenceResting")]
        public byte CadenceResting { get; set; }

        public override void CheckMissingPower()
        {
            // nothing to check here
        }

        /// <summary>
        /// DurationValue and the start power are the work block's, SecondaryDurationValue and the
        /// end power the rest block's; the segment lasts Repeat times both.
        /// </summary>
        public override WorkoutSegment GetSegment(long previousSegmentEndDuration)
        {
            return new WorkoutSegment
            {
                StartTargetPower = (ushort)Math.Round(OnPower * Config.UserFTP),
                EndTargetPower = (ushort)Math.Round(OffPower * Config.UserFTP),
                TargetCadence = Cadence,
                RestingTargetCadence = CadenceResting,
                StartDurationValue = previousSegmentEndDuration,
                EndDurationValue = previousSegmentEndDuration + Repeat * ((long)OnDuration + (long)OffDuration),
                DurationValue = (long)OnDuration,
                SecondaryDurationValue = (long)OffDuration,
                Repeats = Repeat,
                Type = GetSegmentType(),
                Notes = GetSegmentMessages()
            };
        }

        public override WorkoutSegmentType GetSegmentType()
        {
            return WorkoutSegmentType.Interval;
        }
    }
}
