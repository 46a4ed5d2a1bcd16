/*
 * Loads a race course from JSON, either from a file or from a string, and tracks a player's
 * progress through its waypoints. Progress is held as one running count of visited waypoints,
 * which is mapped onto a list index that runs either forward or backward. From that index the code
 * places a game checkpoint and a map waypoint, detects when a lap or the whole course is finished,
 * and raises an event. Waypoint edits are written back to the course file straight away. Props are
 * spawned and released by grid cell around the player. The expected order is to call a factory
 * method, then InitializeCourse before any waypoint query, and Deinitialize at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GTA;
using GTA.Native;
using GTA.Math;
using Newtonsoft.Json;

namespace SoltaRex.Courses
{
    internal class Course
    {
        /// <summary>
        /// Added to the Z of the next waypoint in GetNextWaypoint, which is the point the
        /// checkpoint arrow aims at.
        /// </summary>
        public const int WAYPOINT_ARROWS_ELEVATION = 0;
        /// <summary>
        /// Close-by range a SerializableVector3 gets when its constructor receives a range of zero
        /// or less.
        /// </summary>
        public const float WAYPOINT_CLOSEBY_RANGE = 20.0f;
        public const int INVALID_WAYPOINT_INDEX = -1;
        public const int INVALID_COURSE_ID = 0;
        private const int INITIAL_WAYPOINT_INDEX = 0;
        public const string COURSE_FILE_EXTENSION = ".json";
        /// <summary>
        /// Side length of the square cells props are bucketed into. Coordinates are cast to int and
        /// then divided, so X=300 falls in cell 2 and X=-130 in cell -1.
        /// </summary>
        private const int PROP_GRID_SIZE = 125;

        public float WaypointRadius;
        public Color WaypointColor;
        public CheckpointIcon WaypointIcon;
        public long OwnerId;
        public bool Loop;
        public bool Reverse;
        public static float DefaultWaypointRadius = 5;
        /// <summary>
        /// Parsed as a hexadecimal integer and passed to Color.FromArgb(int), so the byte above the
        /// six digits sets alpha.
        /// </summary>
        public static string DefaultWaypointColor = "000080"; // Navy
        public static string DefaultUserSettingsPath = "scripts\\SoltaRex\\";
        private ushort _id;
        
        
        Checkpoint checkPoint;
        CourseDef courseDefinition;
        string fileName;

        /// <summary>
        /// Starts at int.MaxValue so the first call to RenderNearbyProps always sees a changed cell
        /// and places props.
        /// </summary>
        Point _lastGridPosition;

        /// <summary>
        /// Latch that stops OnCourseCompleted from firing again while the player stays at the
        /// finish. GoNextWaypoint and InitializeCourse clear it.
        /// </summary>
        bool _justCompleted;

        /// <summary>
        /// Passed with OnCourseCompleted. On a looping course it is then replaced with a fresh
        /// instance for the next lap.
        /// </summary>
        private LapData _lapData;

        public ushort Id
        {
            // Stored without the reverse bit. The getter adds bit 0x8000 when Reverse is set, so 5
            // reads back as 0x8005.
            get => GetCourseId(_id, Reverse);
            set
            {
                // Only 15 bits are allowed because the top bit is kept for the reverse flag. A
                // larger value sets the id to INVALID_COURSE_ID and then throws.
                if (value <= 0x7FFF)
                {
                    _id = value;
                }
                else
                {
                    _id = INVALID_COURSE_ID;
                    throw new Exception("Course ID out of bounds");
                } 
            }
        }
        public string Name { get; private set; }

        // Going in reverse, the course seemingly must still use the visited waypoints set for forward direction
        public int AbsoluteVisitedWaypointCount { get; private set; } // Reset when reloading a course
        public int CurrentWaypointIndex
        {
            get
            {
                // Before InitializeCourse the count is -1 and this returns -1, which cannot be
                // used as a list index.
                if (AbsoluteVisitedWaypointCount == INVALID_WAYPOINT_INDEX)
                {
                    return INVALID_WAYPOINT_INDEX;
                }
                else if (!Reverse)
                {
                    return AbsoluteVisitedWaypointCount % WaypointCount;
                }
                else
                {
                    // Counts down from the last waypoint. With 5 waypoints, a count of 0 gives 4,
                    // 1 gives 3, and 5 wraps back to 4.
                    return WaypointCount - 1 - AbsoluteVisitedWaypointCount%WaypointCount;
                }
            }
        }
        /// <summary>
        /// True when the first and last waypoints are less than 500 units apart.
        /// </summary>
        public bool SeemsToLoop { get=> World.GetDistance(courseDefinition.WayPointList[INITIAL_WAYPOINT_INDEX].toVector3(), courseDefinition.WayPointList[WaypointCount - 1].toVector3()) < 500.0f; }

        public delegate void LoopEvent(string name, bool loop, uint loopNumber, LapData lapData);
        public event LoopEvent OnCourseCompleted;

        private Course()
        {
            // -1 lets the first GoNextWaypoint, called from InitializeCourse, raise the count to
            // 0.
            AbsoluteVisitedWaypointCount = INVALID_WAYPOINT_INDEX;
            _lastGridPosition = new Point(int.MaxValue, int.MaxValue);
            _lapData = new LapData();
            Reverse = false;
            Loop = true;
        }

        ~Course()
        {
            
        }

        /// <summary>
        /// Deletes the checkpoint, the map waypoint and every placed prop that still exists, then
        /// drops the course definition. After this, every waypoint query on the instance fails, so
        /// it cannot be reused.
        /// </summary>
        public void Deinitialize()
        {
            checkPoint?.Delete();
            World.RemoveWaypoint();

            if (this.courseDefinition != null)
            {
                if (this.courseDefinition.Props != null)
                {
                    foreach (PropDef prop in this.courseDefinition.Props)
                    {
                        if (prop.PropHandle != null && prop.PropHandle.Exists())
                        {
                            int handle = prop.PropHandle.Handle;
                            unsafe
                            {
                                // The DELETE_ENTITY native takes a pointer to the handle, so the
                                // handle is copied into a local and its address is passed.
                                Function.Call(Hash.DELETE_ENTITY, (void*)&handle);
                            }
                        }
                    }
                }

                this.courseDefinition.WayPointList.Clear();
                this.courseDefinition.WayPointList = null;
                this.courseDefinition.WayPointConfig = null;
                this.courseDefinition.StartPoint = null;
                this.courseDefinition = null;
            }

        }

        private class WayPointConfig
        {
            public string Color;
            public float Radius;
        }

        /// <summary>
        /// Stored form of a point. It also carries the per-point close-by range and whether the
        /// point is routed.
        /// </summary>
        public class SerializableVector3
        {
            public float X, Y, Z;
            public float CloseByRange;
            public bool Routed;
            public SerializableVector3(Vector3 v, float c = 0.0f, string r = "")
            {
                this.X = v.X;
                this.Y = v.Y;
                this.Z = v.Z;
                this.CloseByRange = c > 0 ? c : WAYPOINT_CLOSEBY_RANGE;
                // Any string except exactly "False" gives true, so an empty string marks a point
                // as routed. Passing Routed.ToString() keeps the flag as it was.
                this.Routed = r != "False";
            }
            public Vector3 toVector3()
            {
                return new Vector3(this.X, this.Y, this.Z);
            }
        }

        private class PropDef
        {
            public string Name;
            public SerializableVector3 Position;
            public SerializableVector3 Rotation;
            /// <summary>
            /// The three ignored fields are runtime state only, so SerializeCourse never writes
            /// them to the file.
            /// </summary>
            [JsonIgnore]
            public Prop PropHandle;
            [JsonIgnore]
            public Point PropGridLocation;
            [JsonIgnore]
            public bool Placed;
        }
        private class CourseDef
        {
            public string Name;
            public WayPointConfig WayPointConfig;
            public SerializableVector3 StartPoint;
            public List<PropDef> Props;
            public List<SerializableVector3> WayPointList;
            
        }

        /// <summary>
        /// Returns null on any failure: an unreadable file, bad JSON, an empty document (which
        /// leaves the definition null) or an id above 0x7FFF. The color and radius set here are
        /// defaults that InitializeCourse overrides when the file has a WayPointConfig.
        /// </summary>
        public static Course CreateCourseFromFile(string fileName, ushort id)
        {
            Course course = new Course();

            course.WaypointColor = Color.FromArgb(int.Parse(Course.DefaultWaypointColor, System.Globalization.NumberStyles.HexNumber));
            course.WaypointRadius = DefaultWaypointRadius;

            try
            {
                using (StreamReader reader = new StreamReader(fileName))
                using (JsonTextReader jsonReader = new Newtonsoft.Json.JsonTextReader(reader))
                {
                    // use JsonSerializer to read the JSON
                    JsonSerializer serializer = new JsonSerializer();
                    course.courseDefinition = serializer.Deserialize<CourseDef>(jsonReader);
                    course.fileName = fileName;
                    course.Name = course.courseDefinition.Name;
                    course.Id = id;
                }
            }
            catch 
            {
                return null;    
            }

            return course;
        }

        /// <summary>
        /// Same as CreateCourseFromFile, but parses a JSON string. localFileName becomes the path
        /// that later edits are saved to.
        /// </summary>
        public static Course CreateCourseFromJson(string json, string localFileName, ushort id)
        {
            Course course = new Course();

            course.WaypointColor = Color.FromArgb(int.Parse(Course.DefaultWaypointColor, System.Globalization.NumberStyles.HexNumber));
            course.WaypointRadius = DefaultWaypointRadius;

            try
            {
                // use JsonSerializer to read the JSON
                course.courseDefinition = JsonConvert.DeserializeObject<CourseDef>(json);
                course.fileName = localFileName;
                course.Name = course.courseDefinition.Name;
                course.Id = id;
            }
            catch
            {
                return null;
            }

            return course;

        }

        /// <summary>
        /// Overwrites fileName with indented JSON of the whole definition. Every waypoint edit
        /// method calls it.
        /// </summary>
        private void SerializeCourse()
        {
            using (StreamWriter file = File.CreateText(fileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                serializer.Serialize(file, courseDefinition);
            }
        }


        /// <summary>
        /// Resets progress so that GoNextWaypoint lands on the first waypoint for the current
        /// direction: index 0 going forward, or the last index in reverse. Set Reverse before
        /// calling this. Props must be present, because each one gets its grid cell computed here
        /// and is marked as not placed.
        /// </summary>
        public void InitializeCourse()
        {
            AbsoluteVisitedWaypointCount = INVALID_WAYPOINT_INDEX;
            _justCompleted = false;
            _lapData.UpdateAverages();

            if (courseDefinition.WayPointConfig != null)
            {
                WaypointColor = Color.FromArgb(int.Parse(courseDefinition.WayPointConfig.Color, System.Globalization.NumberStyles.HexNumber));
                WaypointRadius = courseDefinition.WayPointConfig.Radius;
            }

            GoNextWaypoint();

            foreach (PropDef prop in courseDefinition.Props)
            {
                prop.PropGridLocation = new Point((int)prop.Position.X / PROP_GRID_SIZE, (int)prop.Position.Y / PROP_GRID_SIZE);
                prop.Placed = false;
            }
        }

        public Vector3 GetStartPoint()
        {
            Vector3 position = courseDefinition.StartPoint.toVector3();

            // A Z of exactly 0 is treated as unset and replaced by the ground elevation at that X
            // and Y.
            if (position.Z == 0.0f)
            {
                position.Z = Utils.GetElevationNoFail(position);
            }

            return position;
        }

        public Vector3 GetCurrentWaypoint()
        {
            Vector3 position = courseDefinition.WayPointList[CurrentWaypointIndex].toVector3();

            if (position.Z == 0.0f)
            {
                position.Z = Utils.GetElevationNoFail(position);
            }

            return position;
        }

        /// <summary>
        /// Returns the waypoint after the current one in the direction of travel, wrapping at the
        /// ends. With 5 waypoints, forward from 4 gives 0, and reverse from 0 gives 4.
        /// </summary>
        public Vector3 GetNextWaypoint()
        {
            Vector3 nextWayPoint = courseDefinition.WayPointList[CurrentWaypointIndex].toVector3();

            if (!Reverse)
            {
                if (CurrentWaypointIndex < WaypointCount - 1)
                {
                    nextWayPoint = courseDefinition.WayPointList[CurrentWaypointIndex + 1].toVector3();
                }
                else
                {
                    nextWayPoint = courseDefinition.WayPointList[INITIAL_WAYPOINT_INDEX].toVector3();
                }
            }
            else
            {
                if (CurrentWaypointIndex > 0)
                {
                    nextWayPoint = courseDefinition.WayPointList[CurrentWaypointIndex - 1].toVector3();
                }
                else
                {
                    nextWayPoint = courseDefinition.WayPointList[WaypointCount - 1].toVector3();
                }
            }

            if (nextWayPoint.Z == 0.0f)
            {
                nextWayPoint.Z = Utils.GetElevationNoFail(nextWayPoint);
            }

            nextWayPoint.Z += WAYPOINT_ARROWS_ELEVATION;

            return nextWayPoint;
        }

        // Get Waypoint by absolute index
        public Vector3 GetWaypointAt(int index)
        {
            // Support looping indefinitely
            index = index % WaypointCount;

            // The modulo lets callers pass a running count, so with 5 waypoints an index of 7
            // reads waypoint 2.
            return courseDefinition.WayPointList[index].toVector3();
        }

        /// <summary>
        /// Moves progress on by one and then places the markers for the new current waypoint. It
        /// returns that waypoint's position.
        /// </summary>
        public Vector3 GoNextWaypoint()
        {
            AbsoluteVisitedWaypointCount++;
            _justCompleted = false; // Rearm checkpoint
            Vector3 waypoint = GetCurrentWaypoint();

            // A radius of zero or less means no checkpoint is shown. The map waypoint is still
            // moved below.
            if (WaypointRadius > 0)
            {
                checkPoint?.Delete();
                // The checkpoint's arrow points at the following waypoint, so the current and next
                // positions are both needed.
                checkPoint = World.CreateCheckpoint(WaypointIcon,
                                                    waypoint,
                                                    GetNextWaypoint(),
                                                    WaypointRadius,
                                                    WaypointColor);                                  
            }

            if(Game.IsWaypointActive)
            {
                World.RemoveWaypoint();
            }

            World.WaypointPosition = waypoint;

            return waypoint;
        }

        public bool IsCloseToWaypoint(int waypointIndex, Vector3 position, float speed)
        {
            float distance = World.GetDistance(position, GetWaypointAt(waypointIndex));

            // The index is wrapped before the range lookup, the same way GetWaypointAt wraps it.
            if (distance < WaypointCloseByRange(waypointIndex % WaypointCount, speed))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Call this after the player advances, so that CurrentWaypointIndex already points past
        /// the waypoint that was just reached.
        /// </summary>
        public void CheckCompleted(Vector3 position, float speed)
        {
            if (this.Loop)
            {
                bool nearStart;

                // For forward progress, the last waypoint will have the CurrentWaypointIndex == 0
                // For reverse progress, its the first waypoint

                if (!Reverse && CurrentWaypointIndex == 0
                    || Reverse && CurrentWaypointIndex == WaypointCount-1)
                {
                    nearStart = true;
                }
                else
                {
                    nearStart = false;
                }

                // A count above 0 stops the start of the first lap from counting as a finish. The
                // distance is checked against the start point, not a waypoint.
                if (nearStart
                    && AbsoluteVisitedWaypointCount > 0
                    && World.GetDistance(position, courseDefinition.StartPoint.toVector3()) < StartPointCloseByRange(speed) &&
                    !_justCompleted)
                {
                    _justCompleted = true;
                    // The lap number is the count divided by the waypoint count. With 5 waypoints,
                    // a count of 5 gives lap 1 and 10 gives lap 2.
                    OnCourseCompleted?.Invoke(Name, true, (uint)(AbsoluteVisitedWaypointCount / WaypointCount), _lapData);
                    _lapData = new LapData();
                }
            }
            else
            {
                // A course that does not loop finishes once the index wraps back to the first
                // waypoint for its direction. No distance check is made, the lap number is 0, and
                // the lap data is kept.
                if (AbsoluteVisitedWaypointCount > 0 && CurrentWaypointIndex == (Reverse ? WaypointCount - 1 : 0) && !_justCompleted)
                {
                    _justCompleted = true;
                    OnCourseCompleted?.Invoke(Name, false, 0u, _lapData);
                }
            }
        }

        /// <summary>
        /// Also refreshes the lap averages on each call, so this is the method that drives the
        /// timing statistics while the player moves.
        /// </summary>
        public bool IsCloseToCurrentWaypoint(Vector3 position, float speed)
        {
            _lapData.UpdateAverages();

            if (World.GetDistance(position, GetCurrentWaypoint()) < WaypointCloseByRange(CurrentWaypointIndex, speed))
            {
                Vector3 currentWaypoint = GetCurrentWaypoint();
                if (courseDefinition.WayPointList[CurrentWaypointIndex].Z == 0.0f)
                {
                    // Once waypoint is close just recalc the Z to be correct for any new Z injected by the map that wasn't originally set
                    currentWaypoint.Z = Utils.GetElevationNoFail(currentWaypoint);
                    // This writes the elevation into the list and rewrites the course file, so the
                    // lookup happens only once for each such waypoint.
                    EditCurrentWayPoint(currentWaypoint);
                }
                return true;
            }

            return false;
        }

        // Return whether the current waypoint is one that was explicitly stored vs authored between waypoints by the Navigation Mesh
        public bool IsCurrentWaypointRouted()
        {
            return courseDefinition.WayPointList[CurrentWaypointIndex].Routed;
        }

        public bool IsWaypointRoutedAt(int index)
        {
            // Support looping indefinitely
            index = index % WaypointCount;

            return courseDefinition.WayPointList[index].Routed;
        }

        /// <summary>
        /// Returns the larger of the stored range and the speed. With a range of 20 and a speed of
        /// 30, a point counts as reached within 30 units.
        /// </summary>
        public float WaypointCloseByRange(int wayPointIndex, float speed)
        {
            float closeByRange = courseDefinition.WayPointList[wayPointIndex].CloseByRange;
            if (speed > closeByRange)
            {
                closeByRange = speed;
            }

            return closeByRange;
        }

        public float StartPointCloseByRange(float speed)
        {
            float closeByRange = courseDefinition.StartPoint.CloseByRange;
            if (speed > closeByRange)
            {
                closeByRange = speed;
            }

            return closeByRange;
        }

        public void InsertWayPoint(Vector3 newWayPoint)
        {

            // The point is inserted before the current one. Moving the count on by one, and by one
            // more for each lap already ridden, since each now holds one more point, keeps the
            // forward index on the waypoint that was current: with index 4, the old point moves to
            // 5 and the count moves the index to 5 with it. The file is rewritten at once.
            courseDefinition.WayPointList.Insert(CurrentWaypointIndex, new SerializableVector3(newWayPoint, 0.0f, string.Empty)); // No range or manual waypoint
            SerializeCourse();
            // WaypointCount already includes the new point here, so WaypointCount - 1 is the count
            // before the insert. For example, with a count of 12 and 5 points before, 12/5 is 2,
            // so the count becomes 15, and 15%6 is 3, the old point's new index.
            AbsoluteVisitedWaypointCount += 1 + AbsoluteVisitedWaypointCount / (WaypointCount - 1);
        }

        /// <summary>
        /// Only the position changes. The point keeps its close-by range and its routed flag.
        /// </summary>
        public void EditCurrentWayPoint(Vector3 newWayPoint)
        {
            // Only the position changes; the waypoint keeps its close-by range and routing.
            SerializableVector3 stored = courseDefinition.WayPointList[CurrentWaypointIndex];
            courseDefinition.WayPointList[CurrentWaypointIndex] = new SerializableVector3(newWayPoint, stored.CloseByRange, stored.Routed.ToString()); // Stays at same index
            SerializeCourse();
        }

        /// <summary>
        /// The previous point is taken in forward list order whatever Reverse is, and index 0 wraps
        /// to the last point. The replacement gets the default range and is marked as routed.
        /// </summary>
        public void EditPreviousWayPoint(Vector3 newWayPoint)
        {
            int previousWayPointIndex; 

            if (CurrentWaypointIndex > 0)
            {
                previousWayPointIndex = CurrentWaypointIndex - 1;
            }
            else
            {
                previousWayPointIndex = WaypointCount - 1;
            }
            
            courseDefinition.WayPointList[previousWayPointIndex] = new SerializableVector3(newWayPoint, 0.0f, string.Empty); // Stays at same index
            SerializeCourse();
        }

        /// <summary>
        /// The new icon is used the next time GoNextWaypoint creates a checkpoint.
        /// </summary>
        public void SetWaypointIcon(CheckpointIcon icon)
        {
            WaypointIcon = icon;
        }

        /// <summary>
        /// Rebuilds the game's GPS multi-route from every stored waypoint in list order, then turns
        /// on route rendering.
        /// </summary>
        private void CreateGPSMultiRoute()
        {
            Function.Call(Hash.CLEAR_GPS_MULTI_ROUTE);
            Function.Call(Hash.START_GPS_MULTI_ROUTE, 6, true, true);

            foreach (SerializableVector3 waypoint in courseDefinition.WayPointList)
            {
                Function.Call(Hash.ADD_POINT_TO_GPS_MULTI_ROUTE, waypoint.X, waypoint.Y, waypoint.Z);
            }

            Function.Call(Hash.SET_GPS_MULTI_ROUTE_RENDER, true);

        }

        

        /// <summary>
        /// Spawns props in the 3x3 block of cells around the given location. For example, (300,
        /// -50) is cell (2, 0), which covers cells with X from 1 to 3 and Y from -1 to 1.
        /// </summary>
        public void RenderNearbyProps(Vector3 location)
        {
            // Only perform when player has changed grids
            Point gridPosition = new Point((int)location.X / PROP_GRID_SIZE, (int)location.Y / PROP_GRID_SIZE);
            if (gridPosition!=_lastGridPosition)
            {
                foreach (PropDef prop in courseDefinition.Props.FindAll(prop => !prop.Placed &&
                                                       prop.PropGridLocation.X >= gridPosition.X - 1 && prop.PropGridLocation.X <= gridPosition.X + 1 && // x-1, x+1
                                                       prop.PropGridLocation.Y >= gridPosition.Y - 1 && prop.PropGridLocation.Y <= gridPosition.Y + 1   // y-1, y+1
                                                       )
                        )
                {
                    Model propModel = new Model(prop.Name);
                    // Placed is set so that later passes skip this prop until it leaves the block.
                    prop.PropHandle = World.CreateProp(propModel, prop.Position.toVector3(), prop.Rotation.toVector3(), false, true);
                    prop.Placed = true;
                }

                // Remove any props that have now fallen off the radar
                foreach (PropDef prop in courseDefinition.Props.FindAll(prop => prop.Placed &&
                                                       (prop.PropGridLocation.X < gridPosition.X - 1 || prop.PropGridLocation.X > gridPosition.X + 1 ||
                                                       prop.PropGridLocation.Y < gridPosition.Y - 1 || prop.PropGridLocation.Y > gridPosition.Y + 1)
                ))
                {
                    // The prop is handed back to the game rather than deleted. Clearing Placed
                    // lets it be spawned again when the player returns to that block.
                    prop.PropHandle?.MarkAsNoLongerNeeded();
                    prop.Placed = false;
                }

                

                _lastGridPosition = gridPosition;
            }
        }
        
        public int WaypointCount { get => courseDefinition.WayPointList.Count; }

        // Fast forward to within range of the specified waypoint
        public void FastForward(int absoluteWaypoint)
        {
            AbsoluteVisitedWaypointCount = absoluteWaypoint;
        }

        /// <summary>
        /// Bit 0x8000 marks the reverse direction of a course. Forward ids have the bit cleared, so
        /// both directions of one course share the same base id.
        /// </summary>
        public static ushort GetCourseId(ushort courseId, bool reverse)
        {
            if (!reverse)
            {
                return GetBaseCourseId(courseId);
            }
            else
            {
                return (ushort)(courseId | 0x8000);
            }
        }

        public static ushort GetBaseCourseId(ushort courseId)
        {
            return (ushort)(courseId & ~0x8000);
        }

        public static bool IsReversedCourseId(ushort courseId)
        {
            return (courseId & 0x8000) != 0;
        }


    }
}
