// WorkoutLibrary: the list of workout plans (workouts.json at Config.WorkoutLibraryURL), cached
// under Config.UserWorkoutsPath with each plan's files. PlanInfo: one plan of that list.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace SoltaRex.Workouts
{
    public class WorkoutLibrary
    {
        public delegate void WorkoutLibLoadedEvent(WorkoutLibrary workoutLib);

        private const string WORKOUT_LIBRARY_FILE_NAME = "workouts.json";
        private static HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Raised by Download with the library, or null when neither the server nor the cache had
        /// one. It may come from a worker thread.
        /// </summary>
        public static event WorkoutLibLoadedEvent OnLoadLib;

        public float ListVersion;
        public List<PlanInfo> PlanList = new List<PlanInfo>();

        /// <summary>
        /// Loads the library as the course library loads: the remote list replaces a cached one
        /// with a lower ListVersion and then refreshes every plan file; otherwise the cache is used
        /// and only missing files are downloaded.
        /// </summary>
        public static async Task Download()
        {
            string localLibraryFileName = Config.UserWorkoutsPath + WORKOUT_LIBRARY_FILE_NAME;
            string uri = Config.WorkoutLibraryURL + WORKOUT_LIBRARY_FILE_NAME;
            WorkoutLibrary workoutLib = null;
            try
            {
                Log.Information("Loading workout library from " + uri);
                HttpResponseMessage httpResult = await httpClient.GetAsync(uri);
                if (httpResult.IsSuccessStatusCode)
                {
                    workoutLib = JsonConvert.DeserializeObject<WorkoutLibrary>(await httpResult.Content.ReadAsStringAsync());
                }
                else
                {
                    Log.Error("Error downloading workout library: " + httpResult.StatusCode);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error downloading workout library " + e.Message);
            }

            WorkoutLibrary localLib = null;
            try
            {
                if (File.Exists(localLibraryFileName))
                {
                    localLib = JsonConvert.DeserializeObject<WorkoutLibrary>(File.ReadAllText(localLibraryFileName));
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deserializing workout library " + e.Message);
            }

            bool refresh = workoutLib != null && (localLib == null || localLib.ListVersion < workoutLib.ListVersion);
            if (refresh)
            {
                try
                {
                    File.WriteAllText(localLibraryFileName, JsonConvert.SerializeObject(workoutLib, Formatting.Indented));
                }
                catch (Exception e)
                {
                    Log.Error("Could not serialize workout library: " + e.Message);
                }
            }
            else
            {
                workoutLib = localLib;
            }

            if (workoutLib != null)
            {
                foreach (PlanInfo plan in workoutLib.PlanList)
                {
                    Directory.CreateDirectory(Config.UserWorkoutsPath + plan.DirectoryName);
                    foreach (string file in plan.Files)
                    {
                        await DownloadPlanFile(plan, file, refresh);
                    }
                }
                Log.Information("Workout library loaded successfully");
            }
            OnLoadLib?.Invoke(workoutLib);
        }

        private static async Task DownloadPlanFile(PlanInfo plan, string file, bool refresh)
        {
            string localFileName = Config.UserWorkoutsPath + plan.DirectoryName + "/" + file;
            if (File.Exists(localFileName) && !refresh)
            {
                return;
            }
            string uri = Config.WorkoutLibraryURL + plan.DirectoryName + "/" + file;
            try
            {
                HttpResponseMessage httpResult = await httpClient.GetAsync(uri);
                if (httpResult.IsSuccessStatusCode)
                {
                    File.WriteAllBytes(localFileName, await httpResult.Content.ReadAsByteArrayAsync());
                }
                else
                {
                    Log.Error("Error loading workout from " + uri + ": " + httpResult.StatusCode);
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception loading workout from " + uri + ": " + e.Message);
            }
        }
    }

    public class PlanInfo
    {
        public string Name;
        public string Description;
        /// <summary>
        /// Kept out of the menu.
        /// </summary>
        public bool Hide;
        /// <summary>
        /// Folder of the plan, on the server under the library URL and locally under
        /// Config.UserWorkoutsPath.
        /// </summary>
        public string DirectoryName;
        /// <summary>
        /// The plan's .zwo and .fit file names.
        /// </summary>
        public List<string> Files = new List<string>();
    }
}
