/*
 * Fetches a course library JSON from a remote base URL, reconciles it with a copy saved under a
 * local folder, and then fetches and decodes each course's fit file to fill in course stats and
 * generate map and profile images. DownloadCourseLib must run first, because LoadCourse and
 * decodeFit read CourseLib without checking it for null. The library outcome is reported through
 * OnLoadLib, course loads through OnLoadCourse or OnLoadCourseFailed, and fit results through
 * OnLoadImages and OnStatsUpdated. All network work shares one static HttpClient and the static
 * downloadInProgress flag. The library download is skipped while the flag is set, LoadCourse polls
 * until the flag clears, and LoadFit skips its download when the flag is set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
namespace SoltaRex.Courses
{
    class CourseRetriever
    {
        public delegate void CourseLibLoadedEvent(CourseRetriever.CourseLibrary courseLib);
        public delegate void CourseLoadedEvent(Course course);
        public delegate void CourseLoadFailedEvent(CourseRetriever.CourseInfo courseInfo);
        public delegate void CourseStatsUpdatedEvent(CourseRetriever.CourseInfo cinfo);
        /// <summary>
        /// The two paths are the versioned map and profile PNGs that decodeFit has just written.
        /// </summary>
        public delegate void ImagesLoadedEvent(CourseRetriever.CourseInfo cinfo, string mapFilePath, string prfFilePath);

        /// <summary>
        /// GetCourseImages falls back to these placeholders when a course's generated images are
        /// not on disk.
        /// </summary>
        public const string NO_COURSE_MAP_FILE = @"Scripts\mod_textures\gtavsatmap_700x900_grey.png";
        public const string NO_COURSE_PROFILE_FILE = @"Scripts\mod_textures\noprofile_400x100.png";
        private const string COURSE_LIBRARY_FILE_NAME = "courses.json";
        /// <summary>
        /// Static, so every CourseRetriever instance sends its requests through the same client.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();
        private string courseLibraryURL;
        private string courseLibraryURI;
        /// <summary>
        /// Static, so the busy state is shared across instances. The constructor resets it to
        /// false, which also clears it for any other instance.
        /// </summary>
        private static bool downloadInProgress = false;
        private string localFilesPath;
        private string localCourseLibraryFileName;
        private CourseLibrary CourseLib;
        /// <summary>
        /// Holds the text of the last failure, which is either an exception message or an HTTP
        /// status code name. It is never cleared on success.
        /// </summary>
        public static string httpRequestStatus { get; private set; }

        public event CourseLibLoadedEvent OnLoadLib;
        public event CourseLoadedEvent OnLoadCourse;
        public event CourseLoadFailedEvent OnLoadCourseFailed;
        public event ImagesLoadedEvent OnLoadImages;
        public event CourseStatsUpdatedEvent OnStatsUpdated;

        public CourseRetriever(string filesPath, string remoteURL)
        {
            CourseLib = null;
            downloadInProgress = false;
            localFilesPath = filesPath;
            // A "/" is inserted here, while localFileName concatenates localFilesPath straight
            // onto the course id. The library file and the per-course files therefore resolve
            // differently unless filesPath is written with that in mind.
            localCourseLibraryFileName = localFilesPath + "/" + COURSE_LIBRARY_FILE_NAME;
            courseLibraryURL = remoteURL;
            // The file name is appended with no separator, whereas remoteFileName inserts "/"
            // between the URL and the id.
            courseLibraryURI = courseLibraryURL + COURSE_LIBRARY_FILE_NAME;
            // This setting is process-wide and applies to every ServicePointManager connection,
            // not only this class's requests.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// This is async void, so callers cannot await it and its completion is signalled only by
        /// OnLoadLib. If the flag is already set, the method does nothing and raises no event.
        /// </summary>
        public async void DownloadCourseLib()
        {
            if (!downloadInProgress)
            {
                downloadInProgress = true;
                try
                {
                    // Cleared first so that a failed or unsuccessful request leaves null, which
                    // routes control to the local-file fallback below.
                    CourseLib = null;
                    Log.Information("Loading course library from " + courseLibraryURI);
                    HttpResponseMessage httpResult = await httpClient.GetAsync(courseLibraryURI);
                    if (httpResult.IsSuccessStatusCode)
                    {
                        CourseLib = JsonConvert.DeserializeObject<CourseLibrary>(await httpResult.Content.ReadAsStringAsync());
                        // A JSON error thrown by the call above skips this line and goes to the
                        // catch, leaving CourseLib null.
                        CourseLib.Local = false;
                    }
                    // Reconciliation happens only after a successful remote load. With no remote
                    // result, the fallback further down handles the local file.
                    if (File.Exists(localCourseLibraryFileName) && CourseLib != null)
                    {
                        var localLib = DeserializeCourseLibrary();
                        // Ties go to the local copy. For example, local 3.0 against remote 3.0 or
                        // 2.5 keeps the local library. Local 2.0 against remote 3.0 keeps the
                        // remote one, and so does a null localLib, for which every course then
                        // hits the continue below.
                        if ((localLib != null) && (localLib.ListVersion >= CourseLib.ListVersion))
                        {
                            CourseLib = localLib;
                            CourseLib.Local = true;
                        }
                        else
                        {
                            // Check if local versions are outdated.
                            foreach (var cInfoRemote in CourseLib.CourseList)
                            {
                                // Matches on Id only. Remote courses that are missing from the
                                // local list keep their remote stats untouched.
                                var cInfoLocal = localLib?.CourseList?.Find(ci => ci.Id == cInfoRemote.Id);
                                if (cInfoLocal == null)
                                {
                                    continue;
                                }
                                // Versions are compared as strings. The deleted names are built
                                // from the local entry's version, so only the stale files go,
                                // while files for the new version use different names.
                                if (cInfoLocal.Version != cInfoRemote.Version)
                                {
                                    // Outdated version, so let's delete the files (and let them be downloaded/generated when needed).
                                    var fName = localMapFileName(cInfoLocal);
                                    if (File.Exists(fName))
                                    {
                                        File.Delete(fName);
                                    }
                                    fName = localProfileFileName(cInfoLocal);
                                    if (File.Exists(fName))
                                    {
                                        File.Delete(fName);
                                    }
                                    fName = localFitFileName(cInfoLocal);
                                    if (File.Exists(fName))
                                    {
                                        File.Delete(fName);
                                    }
                                    fName = localFileName(cInfoLocal) + ".json";
                                    if (File.Exists(fName))
                                    {
                                        File.Delete(fName);
                                    }
                                }
                                else
                                {
                                    // Course's metadata won't change even if the course changes to a new version.
                                    // So we need to check the updated values on the local version.
                                    cInfoRemote.Distance = cInfoLocal.Distance;
                                    cInfoRemote.ElevationGain = cInfoLocal.ElevationGain;
                                    cInfoRemote.ElevationLoss = cInfoLocal.ElevationLoss;
                                    cInfoRemote.MaxElevation = cInfoLocal.MaxElevation;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // CourseLib is not reset here. If the exception is thrown after a successful
                    // deserialize, for example while deleting a file, the remote library is still
                    // saved and used below.
                    httpRequestStatus = e.Message;
                    Log.Error("Error downloading course library " + httpRequestStatus);
                }


                if (CourseLib != null)
                {
                    // Writes the chosen library, whether remote or local, back to disk before it
                    // is marked Ready, which toCourseList checks.
                    SerializeCourseLibrary();
                    CourseLib.Ready = true;
                }
                else if (File.Exists(localCourseLibraryFileName))
                {
                    // If an error occurs loading the course library from remote URL
                    // fallback onto the local file. An unreadable file leaves no library.
                    CourseLib = DeserializeCourseLibrary();
                    if (CourseLib != null)
                    {
                        CourseLib.Local = true;
                        CourseLib.Ready = true;
                    }
                }

                if (CourseLib != null)
                {
                    Log.Information("Course library loaded successfully");
                }

                // Cleared before the event is raised, so handlers can start LoadCourse or LoadFit
                // downloads right away.
                downloadInProgress = false;
                // Raised with null when both the remote and the local library failed.
                OnLoadLib?.Invoke(CourseLib);
                if (CourseLib != null)
                {
                    // The async lambda runs as async void on a new thread. Each LoadFit is awaited
                    // in turn, so this loop fetches one fit at a time. A fit whose turn comes
                    // while LoadCourse holds the flag is not downloaded and is only logged.
                    new System.Threading.Thread(async () =>
                    {
                        foreach (var cInfo in CourseLib.CourseList)
                        {
                            await LoadFit(cInfo);
                        }
                    }).Start();
                }
            }
        }

        /// <summary>
        /// The reverse argument is OR-ed with what Course.IsReversedCourseId reports for courseId,
        /// and the library entry is looked up by the id from Course.GetBaseCourseId. CourseLib must
        /// be non-null here.
        /// </summary>
        public void LoadCourse(ushort courseId, bool reverse = false)
        {
            reverse |= Course.IsReversedCourseId(courseId);
            var cInfo = CourseLib.CourseList.Find(ci => ci.Id == Course.GetBaseCourseId(courseId));
            if (cInfo == null)
            {
                Log.Error(String.Format("LoadCourse: {0} ({1}) not found on Course List. ", courseId, Course.GetBaseCourseId(courseId)));
                return;
            }
            LoadCourse(cInfo, reverse);
        }


        /// <summary>
        /// Also async void. The outcome is delivered only through OnLoadCourse or
        /// OnLoadCourseFailed, which is raised when both the cached file and the download fail.
        /// </summary>
        public async void LoadCourse(CourseInfo courseInfo, bool reverse = false)
        {
            Course course = null;
            // The cache key includes the version, so a course's JSON is downloaded again only
            // after its version changes.
            var fileName = localFileName(courseInfo) + ".json";
            if (File.Exists(fileName))
            {
                course = Course.CreateCourseFromFile(fileName, courseInfo.Id);
            }
            else
            {
                // Waits while another download (the library or a fit) holds the flag.
                while (downloadInProgress)
                    await Task.Delay(100);
                if (!downloadInProgress)
                {
                    downloadInProgress = true;
                    try
                    {
                        HttpResponseMessage httpResult = await httpClient.GetAsync(remoteFileName(courseInfo) + ".json");
                        if (httpResult.IsSuccessStatusCode)
                        {
                            var fileData = await httpResult.Content.ReadAsStringAsync();
                            // The course is built from the downloaded text first, and the same
                            // text is then saved, so the next call takes the File.Exists branch
                            // above.
                            course = Course.CreateCourseFromJson(fileData, fileName, courseInfo.Id);
                            using (StreamWriter outputFile = new StreamWriter(fileName))
                            {
                                outputFile.Write(fileData);
                            }
                        }
                        else
                        {
                            // A non-success status leaves course null, which raises
                            // OnLoadCourseFailed.
                            httpRequestStatus = httpResult.StatusCode.ToString();
                            Log.Error("Problem downloading course " + fileName + ": " + httpRequestStatus);
                        }
                    }
                    catch (Exception e)
                    {
                        httpRequestStatus = e.ToString();
                        Log.Error("Exception downloading course " + fileName + ": " + httpRequestStatus);
                    }
                    downloadInProgress = false;
                }
            }

            if (course != null)
            {
                // A course is reversed if either the library entry or the caller asks for it.
                course.Reverse = (courseInfo.Reverse | reverse);
                // See the Loop/LoopActive summary on CourseInfo.
                course.Loop = courseInfo.Loop && courseInfo.LoopActive;
                OnLoadCourse?.Invoke(course);
            }
            else
            {
                OnLoadCourseFailed?.Invoke(courseInfo);
            }
        }

        /// <summary>
        /// Downloads the fit only when it is missing and the flag is free, then decodes whatever
        /// file is present. This means an existing fit is decoded, and its images regenerated, on
        /// every call.
        /// </summary>
        public async Task LoadFit(CourseInfo courseInfo)
        {
            var localFileName = localFitFileName(courseInfo);
            if (!File.Exists(localFileName))
            {
                // Download the file (if it's not already being downloaded)
                if (!downloadInProgress)
                {
                    downloadInProgress = true;
                    var uri = remoteFileName(courseInfo) + ".fit";
                    try
                    {
                        Log.Information("Downloading course " + uri);
                        HttpResponseMessage httpResult = await httpClient.GetAsync(uri);
                        if (httpResult.IsSuccessStatusCode)
                        {
                            // CreateNew throws if the file has appeared since the check above. The
                            // catch logs the exception, and the existing file is still decoded.
                            using (FileStream fs = new FileStream(localFileName, FileMode.CreateNew))
                            {
                                await httpResult.Content.CopyToAsync(fs);
                            }
                        }
                        else
                        {
                            httpRequestStatus = httpResult.StatusCode.ToString();
                            Log.Error("Error loading fit from " + uri + ": " + httpRequestStatus);
                        }
                    }
                    catch (Exception e)
                    {
                        httpRequestStatus = e.ToString();
                        Log.Error("Exception loading fit from " + uri + ": " + httpRequestStatus);
                    }
                    downloadInProgress = false;
                }
            }

            // If the fit file exists, process it & generate course images
            if (File.Exists(localFileName))
            {
                decodeFit(localFileName, courseInfo.Id);
            }
            else
            {
                Log.Error("Could not load " + localFileName + ", it doesn't exist");
            }
        }

        /// <summary>
        /// Worked example: localFilesPath "data/", Id 12 and Version "3" give "data/12-3". The
        /// helpers below then produce "data/12-3-map.png", "data/12-3-prf.png" and "data/12-3.fit",
        /// and LoadCourse uses "data/12-3.json".
        /// </summary>
        private string localFileName(CourseInfo courseInfo)
        {
            return string.Format("{0}{1}-{2}", localFilesPath, courseInfo.Id, courseInfo.Version);
        }

        private string remoteFileName(CourseInfo courseInfo)
        {
            // The remote name carries no version. Callers append ".fit" or ".json" to it.
            return string.Format("{0}/{1}", courseLibraryURL, courseInfo.Id);
        }

        private string localMapFileName(CourseInfo courseInfo)
        {
            return (localFileName(courseInfo) + "-map.png");
        }
        private string localProfileFileName(CourseInfo courseInfo)
        {
            return (localFileName(courseInfo) + "-prf.png");
        }
        private string localFitFileName(CourseInfo courseInfo)
        {
            return (localFileName(courseInfo) + ".fit");
        }

        /// <summary>
        /// Updates the library entry whose Id is courseId with the stats from the decoded fit,
        /// persists the library, writes the images and raises both fit events. An unknown id does
        /// nothing.
        /// </summary>
        private void decodeFit(string fileName, uint courseId)
        {
            var cInfo = CourseLib.CourseList.Find(ci => ci.Id == courseId);
            var ciIdx = CourseLib.CourseList.IndexOf(cInfo);
            if (cInfo != null)
            {
                SoltaRex.FitActivityDecoder fd = new SoltaRex.FitActivityDecoder();
                fd.LoadFile(fileName);
                if (fd.Ready)
                {
                    // The index refers to the same object as cInfo, so the events below see these
                    // values. The total is divided by 1000, so 42195 becomes 42.195, and the other
                    // stats are truncated to int.
                    CourseLib.CourseList[ciIdx].Distance = fd.TotalDistance / 1000.0f;
                    CourseLib.CourseList[ciIdx].ElevationGain = (int)fd.TotalElevationUp;
                    CourseLib.CourseList[ciIdx].ElevationLoss = (int)fd.TotalElevationDown;
                    CourseLib.CourseList[ciIdx].MaxElevation = (int)fd.MaxElevation;
                    // Saving here makes the stats survive restarts, where DownloadCourseLib copies
                    // them onto a remote list of the same version.
                    SerializeCourseLibrary();

                    // The source texture is a fixed relative path, and the outputs go to the
                    // versioned names that GetCourseImages looks for.
                    fd.GenerateImages("Scripts/mod_textures/gtavsatmap_700x900.png", localMapFileName(cInfo), localProfileFileName(cInfo));
                    // ImagesGenerated is JsonIgnore, so this flag lasts only for the session.
                    cInfo.ImagesGenerated = true;

                    OnLoadImages?.Invoke(cInfo, localMapFileName(cInfo), localProfileFileName(cInfo));
                    OnStatsUpdated?.Invoke(cInfo);
                }
                else
                {
                    Log.Error("Could not load file " + fileName);
                }
            }
        }
        /// <summary>
        /// Each output is chosen independently, so a course can get its real map alongside the
        /// placeholder profile, or the other way round.
        /// </summary>
        public void GetCourseImages(CourseInfo courseInfo, out string map, out string prf)
        {
            string mapFile = localMapFileName(courseInfo);
            string prfFile = localProfileFileName(courseInfo);
            map = NO_COURSE_MAP_FILE;
            prf = NO_COURSE_PROFILE_FILE;

            if (File.Exists(mapFile))
            {
                map = mapFile;
            }
            if (File.Exists(prfFile))
            {
                prf = prfFile;
            }
        }

        /// <summary>
        /// Mirrors the courses.json layout. Local and Ready are runtime-only and are not written by
        /// SerializeCourseLibrary.
        /// </summary>
        public class CourseLibrary
        {
            public float ListVersion;
            public List<CourseInfo> CourseList;
            public List<DestinationInfo> DestinationList;
            [JsonIgnore]
            public bool Local;
            [JsonIgnore]
            public bool Ready;

            /// <summary>
            /// Index 0 always holds the formatted "no course" string, so course n of CourseList
            /// sits at index n+1. Before Ready is set, the list holds only that entry.
            /// </summary>
            public List<Object> toCourseList()
            {
                List<Object> resultList = new List<Object>();
                resultList.Add(Utils.Format(Properties.Strings.NoCourse));
                if (Ready)
                {
                    foreach (var c in CourseList)
                    {
                        resultList.Add(c);
                    }
                }
                return resultList;
            }
        }

        /// <summary>
        /// Distance and the three elevation fields start as whatever the JSON holds, and decodeFit
        /// overwrites them with values computed from the fit file.
        /// </summary>
        public class CourseInfo
        {
            public ushort Id;
            public string Name;
            public CourseAuthor Author;
            public float Distance;
            public int ElevationGain;
            public int ElevationLoss;
            public int MaxElevation;
            public string Description;
            public string Notes;
            public string Version;
            public List<string> Type;
            public List<string> Category;
            [JsonIgnore]
            public bool Reverse;
            [JsonIgnore]
            public bool ImagesGenerated;
            /// <summary>
            /// Loop is read from the list, while LoopActive is a runtime setting that is not saved;
            /// LoadCourse loops the course only when both are set.
            /// </summary>
            public bool Loop = true;
            [JsonIgnore]
            public bool LoopActive = true;

            /// <summary>
            /// The Name is returned so that list controls display the course name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        public class CourseAuthor
        {
            public string Name;
        }

        public class DestinationInfo
        {
            public string Name;
            public float X;
            public float Y;
            public float Z;

            /// <summary>
            /// Builds the game-engine vector from the three stored coordinates.
            /// </summary>
            public GTA.Math.Vector3 toVector3()
            {
                return new GTA.Math.Vector3(X, Y, Z);
            }
        }

        /// <summary>
        /// Overwrites the whole file in indented form. Failures are logged and swallowed, so
        /// callers carry on with the in-memory library.
        /// </summary>
        private void SerializeCourseLibrary()
        {
            try
            {
                using (StreamWriter sw = File.CreateText(localCourseLibraryFileName))
                {
                    var js = new JsonSerializer() { Formatting = Formatting.Indented };
                    js.Serialize(sw, CourseLib);
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not serialize course library: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when reading or parsing fails. DownloadCourseLib treats that null as having
        /// no local library.
        /// </summary>
        private CourseLibrary DeserializeCourseLibrary()
        {
            CourseLibrary courseLibrary = null;

            try
            {
                using (StreamReader sr = new StreamReader(localCourseLibraryFileName))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    courseLibrary = new JsonSerializer().Deserialize<CourseLibrary>(reader);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deserializing course library " + e.Message);
                return null;
            }

            return courseLibrary;
        }

        public bool hasDestinations()
        {
            // False before any library has loaded and when the JSON has no destination list or an
            // empty one.
            return (CourseLib != null) && (CourseLib.DestinationList != null) && (CourseLib.DestinationList.Count > 0);
        }
        public DestinationInfo getRandomDestination()
        {
            if (hasDestinations())
            {
                var rnd = new Random();
                // Next(Count) yields an index from 0 to Count-1, so every destination can be
                // picked.
                return CourseLib.DestinationList[rnd.Next(CourseLib.DestinationList.Count)];
            }
            return null;
        }
    }
}
