/*
 * Loads a race course from JSON, either from a file or from a string, and tracks the rider's
 * progress through its waypoints. Progress is kept as an absolute index that only grows and is
 * wrapped by the waypoint count. The same index drives the game checkpoint, the map waypoint and
 * the spawning of props near the rider. Waypoint queries rely on InitializeCourse having run,
 * since it moves the index from -1 to 0 through GoNextWaypoint. Waypoint edits are written back to
 * the course file at once, and Deinitialize removes the checkpoint, the map waypoint and any
 * spawned props.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SoltaRex
{
    public class Course
    {
        /// <summary>
        /// Added to the next waypoint's height in GetNextWaypoint; at 0 the height is left
        /// unchanged.
        /// </summary>
        public const int WAYPOINT_ARROWS_ELEVATION = 0;

        /// <summary>
        /// Close-by range given to a waypoint whose stored range is not positive.
        /// </summary>
        public const float WAYPOINT_CLOSEBY_RANGE = 20.0f;
        public const int INVALID_WAYPOINT_INDEX = -1;
        public const int INVALID_COURSE_ID = 0; 

        private const int INITIAL_WAYPOINT_INDEX = 0;
        public string Name { get; private set; }
        public const string COURSE_FILE_EXTENSION = ".json";
        /// <summary>
        /// Side length of the square cells that group props, so X 300 falls in cell 2; the int cast
        /// truncates toward zero, so X -100 and X 100 both fall in cell 0.
        /// </summary>
        private const int PROP_GRID_SIZE = 125;

        public uint Id;
        public float WaypointRadius;
        /// <summary>
        /// Counts every waypoint reached without wrapping, so laps and the list position are both
        /// derived from it; it is -1 until InitializeCourse runs.
        /// </summary>
        public int AbsoluteCurrentWaypointIndex {get; private set;}
        /// <summary>
        /// With 5 waypoints an absolute index of 12 gives 2, while the initial -1 gives -1.
        /// </summary>
        public int CurrentWaypointIndex { get { return AbsoluteCurrentWaypointIndex % WaypointCount; } }

        public System.Drawing.Color WaypointColor;
        public GTA.CheckpointIcon WaypointIcon;

        public long OwnerId;
        public static float DefaultWaypointRadius;
        public static string DefaultWaypointColor;
        public static string DefaultUserSettingsPath;

        private Checkpoint checkPoint;
        private CourseDef courseDefinition;
        private string fileName;

        /// <summary>
        /// Starts at int.MaxValue so the first RenderNearbyProps call sees a changed cell and loads
        /// props.
        /// </summary>
        private Point _lastGridPosition;
        /// <summary>
        /// Ride time at the previous lap; starting at 0 makes the first lap time the whole ride
        /// time so far.
        /// </summary>
        private long _lastLapTime;
        
        /// <summary>
        /// laps is the number of completed laps and lastLapTime is the lap's duration in
        /// milliseconds.
        /// </summary>
        public delegate void LapEvent(uint laps, uint lastLapTime);
        public event LapEvent OnLap;


        public class SerializableVector3
        {
            public float X;
            public float Y;
            public float Z;
            public float CloseByRange;
            public bool Routed;

            /// <summary>
            /// r is compared with the text of false, so any other string, including the default
            /// empty one, marks the point as routed; a c of 0 or less falls back to
            /// WAYPOINT_CLOSEBY_RANGE.
            /// </summary>
            public SerializableVector3(GTA.Math.Vector3 v, float c = 0.0f, string r=""){
             X = v.X;
             Y = v.Y;
             Z = v.Z;
             CloseByRange = c > 0.0f ? c : WAYPOINT_CLOSEBY_RANGE;
             Routed = r != false.ToString();
            }

            public GTA.Math.Vector3 toVector3(){ return new GTA.Math.Vector3(X, Y, Z); }
        }

        private class WayPointConfig
        {
            public string Color;
            public float Radius;
        }
        private class PropDef {
            public string Name;
            public SerializableVector3 Position;
            public SerializableVector3 Rotation;
            /// <summary>
            /// Runtime-only fields are kept out of the JSON, so they are rebuilt by
            /// InitializeCourse and RenderNearbyProps.
            /// </summary>
            [JsonIgnore]
            public GTA.Prop PropHandle;
            [JsonIgnore]
            public System.Drawing.Point PropGridLocation;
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
        /// Private, so instances come only from the two factory methods.
        /// </summary>
        private Course()
        {
            this.AbsoluteCurrentWaypointIndex = Course.INVALID_WAYPOINT_INDEX;
            this._lastGridPosition = new System.Drawing.Point(int.MaxValue, int.MaxValue);
            this._lastLapTime = 0;
        }

        /// <summary>
        /// Props that still exist are deleted outright, and then the definition is dropped, so the
        /// course cannot answer waypoint calls afterwards.
        /// </summary>
        public unsafe void Deinitialize()
        {
            checkPoint?.Delete();
            GTA.World.RemoveWaypoint();

            if (courseDefinition != null)
            {
                if (courseDefinition.Props != null)
                {
                    foreach (var prop in courseDefinition.Props)
                    {
                        if (prop.PropHandle != null && prop.PropHandle.Exists())
                        {
                            var propHandle = prop.PropHandle.Handle;
                            // The native takes a pointer, so the address of a local copy of the
                            // handle is passed; this is why the method is unsafe.
                            Function.Call(Hash.DELETE_OBJECT, new InputArgument[] { (void*)&propHandle });
                        }
                    }
                }

                courseDefinition.WayPointList.Clear();
                courseDefinition.WayPointList = null;
                courseDefinition.WayPointConfig = null;
                courseDefinition.StartPoint = null;
                
                courseDefinition = null;
            }
        }

        ~Course()
        {
        }

        /// <summary>
        /// The default color and radius are set before the try, so a bad DefaultWaypointColor
        /// throws to the caller, while any failure reading or parsing the file returns null.
        /// </summary>
        public static Course CreateCourseFromFile(string fileName, uint id)
        {
            var newCourse = new Course();
            // The hex string is read as a packed ARGB value, e.g. FFFF0000 gives opaque red.
            newCourse.WaypointColor = System.Drawing.Color.FromArgb(int.Parse(Course.DefaultWaypointColor, System.Globalization.NumberStyles.HexNumber));
            newCourse.WaypointRadius = Course.DefaultWaypointRadius;
            try
            {
                using (System.IO.StreamReader file = new System.IO.StreamReader(fileName))
                {
                    using (JsonTextReader reader = new JsonTextReader(file))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        newCourse.courseDefinition = serializer.Deserialize<CourseDef>(reader);
                        newCourse.fileName = fileName;
                        newCourse.Name = newCourse.courseDefinition.Name;
                        newCourse.Id = id;
                    }
                }
            } catch
            {
                return null;
            }
            

            return newCourse;
        }

        /// <summary>
        /// Works like CreateCourseFromFile on a JSON string; the save path is plain concatenation,
        /// so "settings/" plus "lap.json" gives "settings/lap.json".
        /// </summary>
        public static Course CreateCourseFromJson(string json, string localFileName, uint id)
        {
            var newCourse = new Course();
            newCourse.WaypointColor = System.Drawing.Color.FromArgb(int.Parse(Course.DefaultWaypointColor, System.Globalization.NumberStyles.HexNumber));
            newCourse.WaypointRadius = Course.DefaultWaypointRadius;
            try
            {
                newCourse.courseDefinition = JsonConvert.DeserializeObject<CourseDef>(json);

                newCourse.fileName = Course.DefaultUserSettingsPath + localFileName;
                newCourse.Name = newCourse.courseDefinition.Name;
                newCourse.Id = id;
            }catch
            {
                return null;
            }

            return newCourse;
        }

        /// <summary>
        /// Overwrites the course file with indented JSON of the whole definition, including props
        /// and waypoints.
        /// </summary>
        private void SerializeCourse()
        {
            using (StreamWriter file = File.CreateText(this.fileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                serializer.Serialize(file, this.courseDefinition);
            }
        }
        /// <summary>
        /// A WayPointConfig in the file overrides the default color and radius. GoNextWaypoint then
        /// moves the index from -1 to 0; no lap fires because -1 % n is -1, not 0. Every prop gets
        /// its grid cell and is marked unplaced, so the next RenderNearbyProps call can spawn it.
        /// </summary>
        public void InitializeCourse()
        {
            this.AbsoluteCurrentWaypointIndex = Course.INVALID_WAYPOINT_INDEX;

            if(this.courseDefinition.WayPointConfig != null)
            {
                this.WaypointColor = System.Drawing.Color.FromArgb(int.Parse(this.courseDefinition.WayPointConfig.Color, System.Globalization.NumberStyles.HexNumber));
                this.WaypointRadius = this.courseDefinition.WayPointConfig.Radius;
            }
            GoNextWaypoint();

            foreach (PropDef prop in this.courseDefinition.Props)
            {
                prop.PropGridLocation = new System.Drawing.Point((int)prop.Position.X/PROP_GRID_SIZE, (int)prop.Position.Y/PROP_GRID_SIZE);
                prop.Placed = false;
            }
        }

        /// <summary>
        /// A stored Z of 0 counts as unset and is filled from the ground height at that X and Y.
        /// </summary>
        public GTA.Math.Vector3 GetStartPoint()
        {
            var point = this.courseDefinition.StartPoint.toVector3();
            if (point.Z == 0)
            {
                point.Z = GTA.World.GetGroundHeight((GTA.Math.Vector2)point);
            }
            return point;
        }

        public GTA.Math.Vector3 GetCurrentWaypoint()
        {
            var point = this.courseDefinition.WayPointList[this.CurrentWaypointIndex].toVector3();
            if (point.Z == 0)
            {
                point.Z = GTA.World.GetGroundHeight((GTA.Math.Vector2)point);
            }
            return point;
        }

        /// <summary>
        /// Wraps past the last waypoint, so with 5 waypoints and current index 4 it returns
        /// waypoint 0.
        /// </summary>
        public GTA.Math.Vector3 GetNextWaypoint()
        {
            var point = this.courseDefinition.WayPointList[this.CurrentWaypointIndex].toVector3();
            if (this.CurrentWaypointIndex < this.WaypointCount - 1)
            {
                point = this.courseDefinition.WayPointList[this.CurrentWaypointIndex + 1].toVector3();
            }
            else
            {
                point = this.courseDefinition.WayPointList[0].toVector3();
            }

            if (point.Z == 0)
            {
                point.Z = GTA.World.GetGroundHeight((GTA.Math.Vector2)point);
            }
            point.Z += Course.WAYPOINT_ARROWS_ELEVATION;
            return point;
        }


        /// <summary>
        /// Wraps the index, so 7 with 5 waypoints reads waypoint 2; unlike the getters above, a Z
        /// of 0 is returned as stored.
        /// </summary>
        public GTA.Math.Vector3 GetWaypointAt(int index)
        {
            index = index % this.WaypointCount;
            return this.courseDefinition.WayPointList[index].toVector3();
        }

        /// <summary>
        /// The lap check runs before the increment. With 5 waypoints, an absolute index of 5 means
        /// waypoint 0 was reached again, so OnLap gets 5 / 5 = 1 lap and the index becomes 6.
        /// </summary>
        public GTA.Math.Vector3 GoNextWaypoint()
        {
            // If the current index is 0, it has completed a lap
            // Ensure that the whole course has been completed before lapping
            if (this.CurrentWaypointIndex == 0 && this.AbsoluteCurrentWaypointIndex > 0)
            {
                this.OnLap?.Invoke((uint)(this.AbsoluteCurrentWaypointIndex / this.WaypointCount), (uint)(DataTransceiver.RidingTime_ms - this._lastLapTime));
                this._lastLapTime = DataTransceiver.RidingTime_ms;
            }
            this.AbsoluteCurrentWaypointIndex++;

            var waypoint = this.GetCurrentWaypoint();
            // A checkpoint is shown only when the radius is positive, and the old checkpoint is
            // deleted first so only one is on screen.
            if (this.WaypointRadius > 0)
            {
                this.checkPoint?.Delete();
                // The next waypoint is passed so the checkpoint's arrow points onward.
                this.checkPoint = World.CreateCheckpoint(this.WaypointIcon, waypoint, this.GetNextWaypoint(), this.WaypointRadius, this.WaypointColor);
            }

            if (GTA.Game.IsWaypointActive)
            {
                GTA.World.RemoveWaypoint();
            }
            GTA.World.WaypointPosition = waypoint;

            return waypoint;
        }

        /// <summary>
        /// The index is wrapped for both calls, and the range grows with speed through
        /// WaypointCloseByRange.
        /// </summary>
        public bool IsCloseToWaypoint(int waypointIndex, GTA.Math.Vector3 position, float speed)
        {
            if (GTA.World.GetDistance(position, this.GetWaypointAt(waypointIndex)) < this.WaypointCloseByRange(waypointIndex % this.WaypointCount, speed))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// When the stored Z is 0, a hit writes the ground height back into the list and saves it,
        /// so later reads use the stored height.
        /// </summary>
        public bool IsCloseToCurrentWaypoint(GTA.Math.Vector3 position, float speed)
        {
            if (GTA.World.GetDistance(position, this.GetCurrentWaypoint()) < this.WaypointCloseByRange(this.CurrentWaypointIndex, speed))
            {
                var waypoint = this.GetCurrentWaypoint();
                if (this.courseDefinition.WayPointList[this.CurrentWaypointIndex].Z == 0.0f)
                {
                    waypoint.Z = GTA.World.GetGroundHeight((GTA.Math.Vector2)waypoint);
                    this.EditCurrentWayPoint(waypoint);
                }
                return true;
            }
            return false;
        }

        public bool IsCurrentWaypointRouted()
        {
            return this.courseDefinition.WayPointList[this.CurrentWaypointIndex].Routed;
        }
        public bool IsWaypointRoutedAt(int index)
        {
            index = index % this.WaypointCount;
            return this.courseDefinition.WayPointList[index].Routed;
        }

        /// <summary>
        /// Returns the larger of the stored range and speed, so a stored 20 with speed 35 gives 35;
        /// the index is not wrapped here.
        /// </summary>
        public float WaypointCloseByRange(int wayPointIndex, float speed)
        {
            float baseWaypointCloseByRange = this.courseDefinition.WayPointList[wayPointIndex].CloseByRange;
            if(speed > baseWaypointCloseByRange) { baseWaypointCloseByRange = speed; }
            return baseWaypointCloseByRange;
        }

        /// <summary>
        /// The new point goes in before the current one, so it takes the current list position and
        /// is saved at once. With 4 points and absolute 6 (list 2), the new count is 5 and the
        /// index becomes 6 + 1 + 6/4 = 8, and 8 % 5 = 3 is the shifted original point.
        /// </summary>
        public void InsertWayPoint(GTA.Math.Vector3 newWayPoint)
        {
            this.courseDefinition.WayPointList.Insert(this.CurrentWaypointIndex, new SerializableVector3(newWayPoint));
            this.SerializeCourse();

            // Set the ID back to the old one: one more, and one more for each lap already ridden,
            // since each now holds one more point.
            this.AbsoluteCurrentWaypointIndex += 1 + this.AbsoluteCurrentWaypointIndex / (this.WaypointCount - 1);
        }

        public void EditCurrentWayPoint(GTA.Math.Vector3 newWayPoint)
        {
            // Only the position changes; the waypoint keeps its close-by range and routing.
            var stored = this.courseDefinition.WayPointList[this.CurrentWaypointIndex];
            // Routed is passed as text so it survives the constructor's string check.
            this.courseDefinition.WayPointList[this.CurrentWaypointIndex] = new SerializableVector3(newWayPoint, stored.CloseByRange, stored.Routed.ToString());
            
            this.SerializeCourse();
        }

        public void EditPreviousWayPoint(GTA.Math.Vector3 newWayPoint)
        {
        // The previous index wraps, so from waypoint 0 it edits the last one.
        int index = this.CurrentWaypointIndex > 0 ? this.CurrentWaypointIndex - 1 : this.WaypointCount - 1;

            // The replacement gets the default close-by range and, through the empty routing
            // string, is marked routed.
            this.courseDefinition.WayPointList[index] = new SerializableVector3(newWayPoint);

            this.SerializeCourse();
        }

        /// <summary>
        /// The icon is used the next time GoNextWaypoint creates a checkpoint.
        /// </summary>
        public void SetWaypointIcon(GTA.CheckpointIcon icon)
        {
            this.WaypointIcon = icon;
        }

        /// <summary>
        /// Clears any GPS multi-route and then builds one through every waypoint in list order from
        /// the stored coordinates, before turning on its rendering.
        /// </summary>
        private void CreateGPSMultiRoute()
        {
            
            GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_GPS_MULTI_ROUTE);
            GTA.Native.Function.Call(GTA.Native.Hash.START_GPS_MULTI_ROUTE, 6, true, true);

            foreach(SerializableVector3 wayPoint in this.courseDefinition.WayPointList)
            {
                GTA.Native.Function.Call(GTA.Native.Hash.ADD_POINT_TO_GPS_MULTI_ROUTE, wayPoint.X, wayPoint.Y, wayPoint.Z);
            }
            GTA.Native.Function.Call(GTA.Native.Hash.SET_GPS_MULTI_ROUTE_RENDER, true);
        }

        /// <summary>
        /// Work happens only when the location moves into a different grid cell. Props in the 3x3
        /// block of cells around that cell are spawned and the ones outside it are released. For
        /// example, location (260, -10) is cell (2, 0), so the block covers X cells 1 to 3 and Y
        /// cells -1 to 1.
        /// </summary>
        public void RenderNearbyProps(GTA.Math.Vector3 location)
        {
            Point gridPosition = new Point((int)location.X/PROP_GRID_SIZE, (int)location.Y/PROP_GRID_SIZE);
            if (gridPosition != this._lastGridPosition)
            {
                // Spawn in missing props
                var missingProps = this.courseDefinition.Props.FindAll(prop => !prop.Placed && prop.PropGridLocation.X >= gridPosition.X-1 && prop.PropGridLocation.X <= gridPosition.X+1 && prop.PropGridLocation.Y >= gridPosition.Y-1 && prop.PropGridLocation.Y <= gridPosition.Y+1);
                foreach(var prop in missingProps)
                {
                    Model primModel = new Model(prop.Name);
                    prop.PropHandle = World.CreateProp(primModel, prop.Position.toVector3(), prop.Rotation.toVector3(), false, true);
                    prop.Placed = true;
                }

                // Remove distant props
                var removableProps = this.courseDefinition.Props.FindAll(prop => prop.Placed && (prop.PropGridLocation.X < gridPosition.X-1 || prop.PropGridLocation.X > gridPosition.X+1 || prop.PropGridLocation.Y < gridPosition.Y-1 || prop.PropGridLocation.Y > gridPosition.Y+1));
                foreach(var prop in removableProps)
                {
                    // The prop is handed to the game's own cleanup rather than deleted, unlike in
                    // Deinitialize.
                    prop.PropHandle?.MarkAsNoLongerNeeded();
                    prop.Placed = false;
                }
                
                this._lastGridPosition = gridPosition;
            }
        }

        /// <summary>
        /// Read from the live list, so inserting a waypoint changes the wrap of every derived
        /// index.
        /// </summary>
        public int WaypointCount
        {
            get {return this.courseDefinition.WayPointList.Count;} 
        }

        /// <summary>
        /// Sets the absolute index directly. It does not fire OnLap, reset the lap timer or move
        /// the checkpoint and map waypoint.
        /// </summary>
        public void FastForward(int absoluteWaypoint)
        {
            this.AbsoluteCurrentWaypointIndex = absoluteWaypoint;
        }
    }
}
