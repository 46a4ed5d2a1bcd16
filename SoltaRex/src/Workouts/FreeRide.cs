/*
 * A free-ride workout item turns into a segment with no target power or cadence, placed straight
 * after the previous segment.
 */
using System;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    [XmlRoot("FreeRide")]
    public class FreeRide : WorkoutItem
    {
        [XmlAttribute("FlatRoad")]
        public Boolean FlatRoad { get; set; }

        public override void CheckMissingPower()
        {
            // nothing to check here
        }

        public override WorkoutSegment GetSegment(long previousSegmentEndDuration)
        {
            // The segment starts where the previous one ended; with a previous end of 300 and a
            // Duration of 60 it covers 300 to 360. The cast to long drops any fractional part of
            // Duration.
            return new WorkoutSegment
            {
                StartTargetPower = 0,
                TargetCadence = 0,
                StartDurationValue = previousSegmentEndDuration,
                EndDurationValue = previousSegmentEndDuration + (long)Duration,
                DurationValue = (long)Duration,
                Type = GetSegmentType(),
                Notes = GetSegmentMessages()
            };
        }

        public override WorkoutSegmentType GetSegmentType()
        {
            return WorkoutSegmentType.FreeRide;
        }
    }

    /// <summary>
    /// Adds no members; it only carries the root name Freeride, with the same behaviour as
    /// FreeRide.
    /// </summary>
    [XmlRoot("Freeride")]
    public class Freeride : FreeRide
    {
    }
}
