/*
 * Downloads a course library JSON from a remote base URL, reconciles it with a copy cached on
 * disk, and reports results to listeners through events rather than return values.
 * DownloadCourseLib must run first, because it fills the static CourseLib and CourseListReady that
 * the other members read. LoadCourse and LoadFit then fetch per-course JSON and fit files into the
 * local folder. A decoded fit updates that course's stats, rewrites the cached library and
 * produces map and profile images. One static downloadInProgress flag is set around each download,
 * and the remaining members track remote player ids per course in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GTA.Math;
using GTA.UI;
using GTA;

namespace SoltaRex
{
    public class CourseRetriever
    {
        /// <summary>
        /// Fallback images sent through OnLoadImages when LoadFit ends with no fit file on disk.
        /// </summary>
        public const string NO_COURSE_MAP_FILE = @"Scripts\mod_textures\gtavsatmap_700x900_grey.png";
        public const string NO_COURSE_PROFILE_FILE = @"Scripts\mod_textures\noprofile_400x100.png";
        /// <summary>
        /// Holds the text of the most recent failure, either an exception message or a status code
        /// name; a later success does not clear it.
        /// </summary>
        public static string httpRequestStatus { get; private set; }

        private const string COURSE_LIBRARY_FILE_NAME = "courses.json";

        /// <summary>
        /// A single static client shared by every instance and every download.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Base URL: the library URI appends the file name to it directly, while remoteFileName
        /// inserts a "/" before the course id.
        /// </summary>
        private static string courseLibraryURL;
        private static string courseLibraryURI;
        /// <summary>
        /// Set while any of the library, course or fit downloads runs. DownloadCourseLib and
        /// LoadFit skip their download while it is set, and LoadCourse waits for it to clear.
        /// </summary>
        private static bool downloadInProgress;
        private static string localFilesPath;
        private static string localCourseLibraryFileName;
        

        public delegate void CourseLibLoadedEvent(CourseLibrary courseLib);
        /// <summary>
        /// Raised at the end of every DownloadCourseLib call that starts a download, with null when
        /// neither the remote nor the cached library could be read.
        /// </summary>
        public event CourseLibLoadedEvent OnLoadLib;
        public delegate void CourseLoadedEvent(Course course);
        public event CourseLoadedEvent OnLoadCourse;
        public delegate void CourseLoadFailedEvent(CourseInfo courseInfo);
        /// <summary>
        /// Raised instead of OnLoadCourse when no Course could be built from the cache or the
        /// download.
        /// </summary>
        public event CourseLoadFailedEvent OnLoadCourseFailed;
        public delegate void ImagesLoadedEvent(string mapFilePath, string prfFilePath);
        /// <summary>
        /// Receives a map and profile image path pair: generated files, cached files or the two
        /// fallback constants.
        /// </summary>
        public event ImagesLoadedEvent OnLoadImages;
        public delegate void CourseStatsUpdatedEvent(CourseInfo cinfo);
        /// <summary>
        /// Raised after decodeFit has written new distance and elevation values into the library
        /// entry.
        /// </summary>
        public event CourseStatsUpdatedEvent OnStatsUpdated;

        public class CourseAuthor
        {
            public string Name;
        }

        /// <summary>
        /// One entry of the course list in courses.json. Version is part of every local cache file
        /// name, so a new version makes all cached files for that course unreachable.
        /// </summary>
        public class CourseInfo
        {
            public uint Id;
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

            /// <summary>
            /// Runtime-only set of remote player ids, kept out of JSON so the saved library never
            /// carries them. A HashSet ignores repeated joins.
            /// </summary>
            [JsonIgnore]
            public HashSet<long> RemotePlayer = new HashSet<long>();

            /// <summary>
            /// Gives the course name when an entry from toCourseList is turned into a string.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        public class DestinationInfo
        {
            public string Name;
            public float X;
            public float Y;
            public float Z;
            public Vector3 toVector3()
            {
                return new Vector3(X, Y, Z);
            }
        }

        public class CourseLibrary
        {
            public float ListVersion;
            public List<CourseInfo> CourseList;
            public List<DestinationInfo> DestinationList;
            /// <summary>
            /// True when the library in use came from the disk cache rather than the server; it is
            /// not saved.
            /// </summary>
            [JsonIgnore]
            public bool Local;

            /// <summary>
            /// Index 0 is always the "No course" placeholder, so course i sits at index i + 1;
            /// three courses give four items. The list reads the static CourseListReady flag, not
            /// this instance's state, and holds only the placeholder until that flag is set.
            /// </summary>
            public List<Object> toCourseList()
            {
                var ret = new List<Object>();
                ret.Add("No course");
                if (CourseListReady)
                {
                    foreach (CourseInfo cinfo in CourseList)
                    {
                        ret.Add(cinfo);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Static state, so every instance shares one library; each constructor call resets it.
        /// </summary>
        public static CourseLibrary CourseLib;
        public static bool CourseListReady;
        /// <summary>
        /// The library file is joined to filesPath with a backslash, but localFileName concatenates
        /// filesPath directly with the course id. Per-course files therefore rely on filesPath
        /// ending in a separator.
        /// </summary>
        public CourseRetriever(string filesPath, string remoteURL)
        {
            CourseLib = null;
            CourseListReady = false;
            downloadInProgress = false;
            localFilesPath = filesPath;
            localCourseLibraryFileName = localFilesPath + @"\" + COURSE_LIBRARY_FILE_NAME;
            courseLibraryURL = remoteURL;
            courseLibraryURI = courseLibraryURL + COURSE_LIBRARY_FILE_NAME;
            // A process-wide setting that affects every connection made through
            // ServicePointManager, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3
                | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// async void: callers cannot await it or catch its exceptions, and the result arrives only
        /// through OnLoadLib. A call made while the flag is set does nothing and raises no event.
        /// </summary>
        public async void DownloadCourseLib()
        {
            if (!downloadInProgress)
            {
                downloadInProgress = true;
                try
                {
                    // Cleared first, so a failed request leaves null and the disk fallback below
                    // takes over.
                    CourseLib = null;
                    var res = await httpClient.GetAsync(courseLibraryURI);
                    if (res.IsSuccessStatusCode)
                    {
                        var content = await res.Content.ReadAsStringAsync();
                        CourseLib = JsonConvert.DeserializeObject<CourseLibrary>(content);
                        CourseLib.Local = false;
                    }

                    if (File.Exists(localCourseLibraryFileName) && CourseLib != null)
                    {
                        CourseLibrary localCourseLib = DeserializeCourseLibrary();
                        // The cache wins when its ListVersion is at least the remote one. For
                        // example, local 3.0 against remote 2.5 keeps the local list and marks it
                        // Local, discarding the download.
                        if (localCourseLib != null && localCourseLib.ListVersion >= CourseLib.ListVersion)
                        {
                            CourseLib = localCourseLib;
                            CourseLib.Local = true;
                        }
                        else
                        {
                            // The remote list is newer, or the cache was unreadable. For each
                            // course also present locally, a changed Version deletes the old
                            // cached files. An unchanged Version copies the stats that decodeFit
                            // stored earlier onto the remote entry.
                            foreach (CourseInfo cInfoRemote in CourseLib.CourseList)
                            {
                                // When the cache failed to parse, localCourseLib is null and the
                                // null-conditionals make every lookup null, so every course is
                                // skipped.
                                CourseInfo cInfoLocal = localCourseLib?.CourseList?.Find((CourseInfo ci) => { return ci.Id == cInfoRemote.Id; });
                                if (cInfoLocal == null)
                                {
                                    continue;
                                }
                                if (cInfoLocal.Version != cInfoRemote.Version)
                                {
                                    // Names come from the local entry, so they point at the files
                                    // saved under the old version.
                                    string fileName = localMapFileName(cInfoLocal);
                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                    }
                                    fileName = localProfileFileName(cInfoLocal);
                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                    }
                                    fileName = localFitFileName(cInfoLocal);
                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                    }
                                    fileName = localFileName(cInfoLocal) + ".json";
                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                    }
                                    Log.Debug(string.Format("Removing course files for course {0} {1}", cInfoLocal.Id, cInfoLocal.Name));
                                    Log.Debug(string.Format("cInfoRemoteDistance = {0}", cInfoRemote.Distance));
                                }
                                else
                                {
                                    // These values are copied so that stats decoded from an
                                    // earlier fit survive replacing the local list with the remote
                                    // one.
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
                    // Execution continues after a failure, so the disk fallback below still runs.
                    httpRequestStatus = e.Message;
                    Log.Error("Error downloading course library " + httpRequestStatus);
                }
                if (CourseLib != null)
                {
                    // Whichever library was chosen is written back, so the cache file always
                    // matches the list in use.
                    SerializeCourseLibrary();
                    CourseListReady = true;
                }
                else if (File.Exists(localCourseLibraryFileName))
                {
                    // Reached only when no library survived the download; a cache that cannot be
                    // parsed leaves CourseLib null and CourseListReady false.
                    CourseLib = DeserializeCourseLibrary();
                    if (CourseLib != null)
                    {
                        CourseLib.Local = true;
                        CourseListReady = true;
                    }
                }
                // Cleared before the event, so handlers can start another download right away.
                downloadInProgress = false;
                OnLoadLib?.Invoke(CourseLib);
            }
        }

        /// <summary>
        /// A cached JSON file named by id and version is used first; otherwise the method waits for
        /// other downloads to finish, then downloads the file. It always ends with exactly one of
        /// OnLoadCourse or OnLoadCourseFailed.
        /// </summary>
        public async void LoadCourse(CourseInfo courseInfo)
        {
            Course course = null;
            string fileName = localFileName(courseInfo) + ".json";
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
                    // Claims the shared flag so that library and fit downloads skip while this one
                    // runs.
                    downloadInProgress = true;
                    try
                    {
                        string uri = remoteFileName(courseInfo) + ".json";
                        var res = await httpClient.GetAsync(uri);
                        if (res.IsSuccessStatusCode)
                        {
                            var data = await res.Content.ReadAsStringAsync();
                            // The Course is built before the data is written, so if building
                            // throws, no cache file is created and the course counts as failed.
                            course = Course.CreateCourseFromJson(data, fileName, courseInfo.Id);
                            using (StreamWriter sw = new StreamWriter(fileName))
                            {
                                sw.Write(data);
                            }
                        }
                        else
                        {
                            // A non-success response leaves course null, which leads to
                            // OnLoadCourseFailed below.
                            httpRequestStatus = res.StatusCode.ToString();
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
                OnLoadCourse?.Invoke(course);
            }
            else
            {
                OnLoadCourseFailed?.Invoke(courseInfo);
            }
        }

        /// <summary>
        /// Unlike LoadCourse, this does not wait: if another download holds the flag and no fit is
        /// cached, it goes straight to the fallback images.
        /// </summary>
        public async void LoadFit(CourseInfo courseInfo)
        {
            string localFileName = localFitFileName(courseInfo);
            if (!File.Exists(localFileName) && !downloadInProgress)
            {
                downloadInProgress = true;
                string uri = remoteFileName(courseInfo) + ".fit";
                try
                {
                    var res = await httpClient.GetAsync(uri);
                    if (res.IsSuccessStatusCode)
                    {
                        // CreateNew throws if the file already exists; the catch below logs that
                        // like any other failure.
                        using (var fs = new FileStream(localFileName, FileMode.CreateNew))
                        {
                            await res.Content.CopyToAsync(fs);
                        }
                    }
                    else
                    {
                        httpRequestStatus = res.StatusCode.ToString();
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
            // Decodes whether the fit was just downloaded or already cached, so images and stats
            // are regenerated on every successful call.
            if (File.Exists(localFileName))
            {
                decodeFit(localFileName, courseInfo.Id);
            }
            else
            {
                OnLoadImages?.Invoke(NO_COURSE_MAP_FILE, NO_COURSE_PROFILE_FILE);
            }
        }

        /// <summary>
        /// Invalid file name characters in Version become underscores. For example, with Id 42 and
        /// Version "1.2/3", the result is localFilesPath + "42-1.2_3". A null Version gives "42-".
        /// </summary>
        private string localFileName(CourseInfo courseInfo)
        {
            string version = courseInfo.Version ?? string.Empty;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                version = version.Replace(c, '_');
            }
            return string.Format("{0}{1}-{2}", localFilesPath, courseInfo.Id, version);
        }

        private string remoteFileName(CourseInfo courseInfo)
        {
            return string.Format("{0}/{1}", courseLibraryURL, courseInfo.Id);
        }

        private string localMapFileName(CourseInfo courseInfo)
        {
            return localFileName(courseInfo) + "-map.png";
        }

        private string localProfileFileName(CourseInfo courseInfo)
        {
            return localFileName(courseInfo) + "-prf.png";
        }

        private string localFitFileName(CourseInfo courseInfo)
        {
            return localFileName(courseInfo) + ".fit";
        }

        /// <summary>
        /// Finds the entry by id in the shared library instead of using a passed object, so the
        /// stats land on the instance that gets serialized.
        /// </summary>
        private void decodeFit(string fileName, uint courseId)
        {
            CourseInfo ci = CourseLib.CourseList.Find((CourseInfo cInfo) => { return cInfo.Id == courseId; });
            int indexOfCourse = CourseLib.CourseList.IndexOf(ci);

            if (ci != null)
            {
                FitActivityDecoder fitDecoder = new FitActivityDecoder();
                fitDecoder.LoadFile(fileName);
                // Total distance is scaled by 1/1000, so 12345 becomes 12.345. The elevation casts
                // truncate, so 250.9 becomes 250.
                CourseLib.CourseList[indexOfCourse].Distance = fitDecoder.TotalDistance / 1000.0f;
                CourseLib.CourseList[indexOfCourse].ElevationGain = (int)fitDecoder.TotalElevationUp;
                CourseLib.CourseList[indexOfCourse].ElevationLoss = (int)fitDecoder.TotalElevationDown;
                CourseLib.CourseList[indexOfCourse].MaxElevation = (int)fitDecoder.MaxElevation;
                // The library is saved before images are generated, so the new stats persist even
                // if image generation throws.
                SerializeCourseLibrary();
                // Map images are drawn over the colour base texture, while the fallback constant
                // uses the grey variant.
                fitDecoder.GenerateImages("Scripts/mod_textures/gtavsatmap_700x900.png", localMapFileName(ci), localProfileFileName(ci));
                OnLoadImages?.Invoke(localMapFileName(ci), localProfileFileName(ci));
                OnStatsUpdated?.Invoke(ci);
            }
        }

        /// <summary>
        /// Cached images are reused only when the map, the profile and a file at the bare base path
        /// all exist. Otherwise LoadFit runs, and that path regenerates the images and stats.
        /// </summary>
        public void requestCourseImages(CourseInfo courseInfo)
        {
            string mapFileName = localMapFileName(courseInfo);
            string prfFileName = localProfileFileName(courseInfo);
            string localFileName = this.localFileName(courseInfo);
            if (File.Exists(mapFileName) && File.Exists(prfFileName) && File.Exists(localFileName))
            {
                OnLoadImages?.Invoke(mapFileName, prfFileName);
            }
            else
            {
                LoadFit(courseInfo);
            }
        }

        /// <summary>
        /// Overwrites the cache file with the current static library; RemotePlayer sets are left
        /// out through JsonIgnore.
        /// </summary>
        private void SerializeCourseLibrary()
        {
            using (StreamWriter sw = File.CreateText(localCourseLibraryFileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                serializer.Serialize(sw, CourseLib);
            }
        }

        /// <summary>
        /// Returns null on any read or parse error, after logging it; callers treat null as having
        /// no usable cache.
        /// </summary>
        private CourseLibrary DeserializeCourseLibrary()
        {
            CourseLibrary courseLibrary = null;
            try
            {
                using (StreamReader sr = new StreamReader(localCourseLibraryFileName))
                {
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        courseLibrary = serializer.Deserialize<CourseLibrary>(reader);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deserializing course library " + e.Message);
            }
            return courseLibrary;
        }

        public bool hasDestinations()
        {
            if (CourseLib != null && CourseLib.DestinationList != null && CourseLib.DestinationList.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A new Random is created on every call, so each pick is independent; returns null when
        /// there are no destinations.
        /// </summary>
        public DestinationInfo getRandomDestination()
        {
            if (hasDestinations()) {
                var rand = new System.Random();
                return CourseLib.DestinationList[rand.Next(CourseLib.DestinationList.Count)];
            }
            return null;
        }

        /// <summary>
        /// Unknown course ids are ignored. Joining does not remove the user from other courses, so
        /// one id can sit in several sets.
        /// </summary>
        public void UserJoinsCourse(uint courseId, long userId)
        {
            var courseInfo = CourseLib.CourseList.Find(ci => ci.Id == courseId);
            if (courseInfo != null)
            {
                courseInfo.RemotePlayer.Add(userId);
            }
            return;
        }

        /// <summary>
        /// Removes the id from every course, which covers users who joined more than one.
        /// </summary>
        public void UserLeaves(long userID)
        {
            foreach (CourseInfo cinfo in CourseLib.CourseList)
            {
                if (cinfo.RemotePlayer.Contains(userID))
                {
                    cinfo.RemotePlayer.Remove(userID);
                }
            }
        }

        public bool AnyPlayerInCourse()
        {
            return CourseLib.CourseList.Any(courseInfo => courseInfo.RemotePlayer.Count > 0);
        }

        public bool AnyPlayerInCourse(uint courseId)
        {
            var courseInfo = CourseLib.CourseList.Find(ci => ci.Id == courseId);
            return courseInfo != null && courseInfo.RemotePlayer.Count > 0;
        }

        /// <summary>
        /// OrderByDescending is stable, so ties go to the earliest course in the list. A course is
        /// returned even when every count is zero, and null only for an empty list.
        /// </summary>
        public CourseInfo CourseWithMostPlayers()
        {
            return CourseLib.CourseList.OrderByDescending(ci => ci.RemotePlayer.Count).FirstOrDefault();
        }

        /// <summary>
        /// Returns a copy of the ids, or null for an unknown course id; a known course with no
        /// players gives an empty list.
        /// </summary>
        public List<long> GetPlayerIdsInCourse(uint courseId)
        {
            var courseInfo = CourseLib.CourseList.Find(ci => ci.Id == courseId);
            if (courseInfo != null)
            {
                return courseInfo.RemotePlayer.ToList();
            }
            return null;
        }

        public bool IsPlayerInCourse(long playerId, uint courseId)
        {
            return CourseLib.CourseList.Find(ci => ci.Id == courseId).RemotePlayer.Contains(playerId);
        }
    }
}
