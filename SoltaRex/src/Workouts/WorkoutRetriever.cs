// WorkoutRetriever: reads the workouts of a plan folder under Config.UserWorkoutsPath.
using System;
using System.Collections.Generic;
using System.IO;

namespace SoltaRex.Workouts
{
    public static class WorkoutRetriever
    {
        /// <summary>
        /// The valid Workouts of the plan folder's .zwo and .fit files, by file name; files that
        /// can't be read are logged and skipped.
        /// </summary>
        public static List<object> GetWorkouts(string directoryName)
        {
            var workouts = new List<object>();
            string path = Config.UserWorkoutsPath + directoryName;
            if (!Directory.Exists(path))
            {
                return workouts;
            }
            string[] files = Directory.GetFiles(path);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                try
                {
                    WorkoutFactory factory = extension == ".zwo" ? new ZwoWorkout(file) : extension == ".fit" ? new FitWorkout(file) : (WorkoutFactory)null;
                    if (factory != null && factory.ReadingSuccess && factory.Workout.Valid)
                    {
                        workouts.Add(factory.Workout);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Could not read workout " + file + ": " + e.Message);
                }
            }
            return workouts;
        }
    }
}
