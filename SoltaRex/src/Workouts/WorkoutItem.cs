// WorkoutItem: the base of the elements of a ZWO workout file, read by XmlSerializer; each element
// gives one WorkoutSegment. TextEvent: a timed message inside an element.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// One element of a ZWO workout; power attributes are fractions of FTP.
    /// </summary>
    public abstract class WorkoutItem
    {
        /// <summary>
        /// Length in seconds.
        /// </summary>
        [XmlAttribute("Duration")]
        public float Duration { get; set; }

        /// <summary>
        /// Target cadence in rpm, 0 for none.
        /// </summary>
        [XmlAttribute("Cadence")]
        public byte Cadence { get; set; }

        [XmlElement("textevent")]
        public List<TextEvent> TextEvents { get; set; } = new List<TextEvent>();

        /// <summary>
        /// Fills in the power when the file gives none.
        /// </summary>
        public abstract void CheckMissingPower();

        /// <summary>
        /// The segment, starting where the previous segment ended; targets in watts of Config.UserFTP.
        /// </summary>
        public abstract WorkoutSegment GetSegment(long previousSegmentEndDuration);

        public abstract WorkoutSegmentType GetSegmentType();

        /// <summary>
        /// The text events as 5-second notes, timed from the start of the element.
        /// </summary>
        public List<Note> GetSegmentMessages()
        {
            return TextEvents.Select(t => new Note { Text = t.Message, StartDisplayTime = t.TimeOffset, Duration = 5 }).ToList();
        }
    }

    /// <summary>
    /// A message shown timeoffset seconds after its element starts.
    /// </summary>
    public class TextEvent
    {
        [XmlAttribute("timeoffset")]
        public long TimeOffset { get; set; }

        [XmlAttribute("message")]
        public string Message { get; set; }
    }
}
