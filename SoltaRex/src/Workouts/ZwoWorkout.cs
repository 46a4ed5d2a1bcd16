// ZwoWorkout: builds a Workout from a ZWO workout file (XML, root workout_file). WorkoutFile: that
// root, as XmlSerializer reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// Builds a Workout from a ZWO file; segments are read in file order and laid end to end.
    /// </summary>
    public class ZwoWorkout : WorkoutFactory
    {
        /// <summary>
        /// Built once and reused: constructing an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(WorkoutFile));

        /// <summary>
        /// True only when the whole file was read. Otherwise Workout stays a new Workout that was
        /// never marked Valid.
        /// </summary>
        public bool ReadingSuccess { get; private set; }
        public Workout Workout { get; private set; }

        public ZwoWorkout(string file)
        {
            Workout = new Workout();
            try
            {
                WorkoutFile workoutFile;
                using (FileStream stream = File.OpenRead(file))
                {
                    workoutFile = (WorkoutFile)serializer.Deserialize(stream);
                }
                // A file without a name element takes the file name, so intervals.zwo becomes
                // intervals.
                Workout.Name = workoutFile.Name ?? Path.GetFileNameWithoutExtension(file);
                Workout.Author = workoutFile.Author;
                Workout.Description = workoutFile.Description;
                Workout.SportType = workoutFile.SportType;

                // The running end of the previous segment, which becomes the start of the next; it
                // begins at 0.
                long end = 0;
                foreach (WorkoutItem item in workoutFile.Items)
                {
                    item.CheckMissingPower();
                    // CheckMissingPower runs before the segment is built. The segment starts at
                    // the previous end, and its notes are shifted by the same amount: a text event
                    // at 30 inside an element starting at 600 moves to 630.
                    WorkoutSegment segment = item.GetSegment(end);
                    // Text events are timed from their element; notes from the workout start.
                    segment.Notes.ForEach(n => n.StartDisplayTime += end);
                    Workout.AddSegment(segment);
                    end = segment.EndDurationValue;
                }
                // Set only after every item has been added, so a file that fails partway never
                // yields a valid workout.
                Workout.Valid = true;
                ReadingSuccess = true;
            }
            catch (InvalidOperationException e)
            {
                // XmlSerializer wraps parse errors in InvalidOperationException, and the inner
                // message names the fault. Other exceptions, such as a missing file, are not
                // caught here and reach the caller.
                Log.Error("Could not read workout " + file + ": " + (e.InnerException ?? e).Message);
            }
        }
    }

    [XmlRoot("workout_file")]
    public class WorkoutFile
    {
        [XmlElement("author")]
        public string Author { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("sportType")]
        public SportsType SportType { get; set; }

        [XmlArray("tags")]
        [XmlArrayItem("tag")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// Children of the workout element are mapped by element name to their types. XML names are
        /// case-sensitive, so both FreeRide and Freeride are listed.
        /// </summary>
        [XmlArray("workout")]
        [XmlArrayItem("Warmup", typeof(Warmup))]
        [XmlArrayItem("Cooldown", typeof(Cooldown))]
        [XmlArrayItem("Ramp", typeof(Ramp))]
        [XmlArrayItem("SteadyState", typeof(SteadyState))]
        [XmlArrayItem("IntervalsT", typeof(IntervalsT))]
        [XmlArrayItem("FreeRide", typeof(FreeRide))]
        [XmlArrayItem("Freeride", typeof(Freeride))]
        public List<WorkoutItem> Items { get; set; } = new List<WorkoutItem>();
    }
}
