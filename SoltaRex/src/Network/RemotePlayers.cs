using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTBikeNetworkMessages;

namespace SoltaRex.Network
{
    using SoltaRex.Courses;

    public static class RemotePlayers
    {
        internal delegate void RankingViewUpdateEvent(Multiplayer.RemotePlayerEvent remoteEvent);
        internal static event RankingViewUpdateEvent OnRankingUpdateRequested;

        class CourseCyclistInfo { 
            public ushort CourseId;
            public Dictionary<int, Cyclist> Cyclists = new Dictionary<int, Cyclist>();
        }
        
        // every course has its own set of remote players
        private static Dictionary<ushort, CourseCyclistInfo> CourseCyclists = new Dictionary<ushort, CourseCyclistInfo>();

        /// <summary>
        /// This makes sure a course entry exists; it never replaces an entry that is already there.
        /// </summary>
        private static void UpdateCourseCyclists(ushort courseId)
        {
            if (!CourseCyclists.ContainsKey(courseId))
            {
                CourseCyclists.Add(courseId, new CourseCyclistInfo());
                CourseCyclists[courseId].CourseId = courseId;
            }
        }

        // In the case that the userId has already been in another course, move it. There can't be
        // a user in more than one course, can there be?
        private static void RelocateCyclist(int userId, ushort courseId, Cyclist newCyclist)
        {
            if (FindCyclist(userId, out Cyclist foundCyclist, out ushort currentCourseId))
            {
                if (currentCourseId != courseId)
                {
                    CourseCyclists[currentCourseId].Cyclists.Remove(userId);
                    CourseCyclists[courseId].Cyclists.Add(userId, foundCyclist);
                }
            }
            else
            {
                CourseCyclists[courseId].Cyclists.Add(userId, newCyclist);
            }
        }

        internal static Cyclist GetCyclist(int userId)
        {
            FindCyclist(userId, out Cyclist cyclist, out ushort _);
            return cyclist;
        }

        internal static void UpdateRemoteCyclist(int userId, UserMetricsMessage umm, Course currentCourse)
        {
            Cyclist remoteCyclist;
            ushort courseId = umm.CourseId;
            // handle the case when the current course doesn't exist in the remote list
            UpdateCourseCyclists(courseId);

            // The RemoteCyclist built here is only stored when this user is not yet in any course.
            RelocateCyclist(userId, courseId, new RemoteCyclist(userId));
            remoteCyclist = CourseCyclists[courseId].Cyclists[userId];

            // Handle sent distance to the next waypoint
            ((RemoteCyclist)remoteCyclist).Metrics = umm;

            // The course object is only attached when the message's course matches the local
            // course, because waypoint distances need the same Course instance the local player
            // uses.
            if (currentCourse != null && courseId == currentCourse.Id && remoteCyclist.Course != currentCourse)
            {
                remoteCyclist.SetCourse(currentCourse);
            }
            else if (courseId != currentCourse?.Id)
            {
                remoteCyclist.ClearCourse();
            }
            // Show is sent before Update so the ranking view exists before it is filled.
            OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Show);
            OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Update);
        }

        internal static void UpdateLocalCyclist(Course currentCourse)
        {
            // With no current course, the local rider is filed under course 0.
            ushort courseId = currentCourse == null ? (ushort)0 : currentCourse.Id;
            int userId = Multiplayer.LocalId;
            // handle the case when the current course doesn't exist in the remote list
            UpdateCourseCyclists(courseId);
            RelocateCyclist(userId, courseId, new LocalCyclist(userId));

            // there can't be a cyclist id 0 (remote player), but there can be bot with Id 0 { =  Bot.StaticId }
            if (userId != 0)
            {
                // Once a real multiplayer id exists, bot 0 from offline mode is removed so it does
                // not rank next to the local rider.
                RemoveCyclist(0);
            }

            CourseCyclistInfo localCourseInfo = CourseCyclists[courseId];
            // The local rider's count is the course's, which the ranking compares with the others'.
            localCourseInfo.Cyclists[userId].AbsoluteVisitedWaypointCount = currentCourse?.AbsoluteVisitedWaypointCount ?? 0;
            if (currentCourse != null && localCourseInfo.Cyclists[userId].Course != currentCourse)
            {
                localCourseInfo.Cyclists[userId].SetCourse(currentCourse);
                OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Show);
                OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Update);
            }
        }

        // called when in loop in offline mode, i.e., there's no valid multiplayer.LocalId
        // In both cases we expect a valid bot.
        internal static void UpdateBotCyclist(Cyclist b)
        {
            ushort courseId = b.Course.Id;
            // handle the case when the current course doesn't exist in the remote list
            UpdateCourseCyclists(courseId);

            // Bots are added only once; after that their state is changed through the same object
            // by its owner.
            if (!CourseCyclists[courseId].Cyclists.ContainsKey(b.Id))
            {
                CourseCyclists[courseId].Cyclists.Add(b.Id, b);
                OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Update);
            }
        }

        internal static RemoteCyclist UpdateRemoteBotCyclist(int cyclistId, Course currentCourse)
        {
            // This line dereferences currentCourse, so it must not be null. That makes the null
            // checks below always pass and the ClearCourse branch never runs.
            ushort courseId = currentCourse.Id;
            // handle the case when the current course doesn't exist in the remote list
            UpdateCourseCyclists(courseId);

            if (!CourseCyclists[courseId].Cyclists.ContainsKey(cyclistId))
            {
                CourseCyclists[courseId].Cyclists.Add(cyclistId, new RemoteCyclist(cyclistId));
            }

            // Null for a local bot: its own messages come back from the server under its id.
            RemoteCyclist remoteBot = CourseCyclists[courseId].Cyclists[cyclistId] as RemoteCyclist;
            if (remoteBot != null && currentCourse != null && courseId == currentCourse.Id && remoteBot.Course != currentCourse)
            {
                remoteBot.SetCourse(currentCourse);
            }
            else if (courseId != currentCourse?.Id)
            {
                remoteBot.ClearCourse();
            }
            OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Update);
            return remoteBot;
        }

        internal static Cyclist RemoveCyclist(int userId)
        {
            Cyclist c = null;
            if (FindCyclist(userId, out c, out ushort courseId))
            {
                CourseCyclists[courseId].Cyclists.Remove(userId);
                OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Leave);
            }
            else if (userId != 0)
            {
                // it can't be double removed since bots are not real remote cyclists, i.e., they do
                // not 'send' any metrics messages.
                Log.Warning($"Removing cyclist id {userId} from a course failed. Cyclist not found in any course");
            }
            return c;
        }

        internal static ushort CourseIdWithMostPlayers()
        {
            // Course 0 is left out because it holds riders without a course. The result is 0 when
            // no real course has riders.
            return CourseCyclists.Values
                .Where(ci => ci.CourseId != 0)
                .OrderByDescending(ci => ci.Cyclists.Count)
                .FirstOrDefault()
                ?.CourseId ?? 0;
        }

        internal static bool IsAnyPlayerInCourse(ushort courseId)
        {
            return CourseCyclists.ContainsKey(courseId) && CourseCyclists[courseId].Cyclists.Count > 0;
        }

        internal static bool IsPlayerAloneInCourse(int userId, ushort courseId)
        {
            return CourseCyclists.ContainsKey(courseId) && CourseCyclists[courseId].Cyclists.Count == 1 && CourseCyclists[courseId].Cyclists.ContainsKey(userId);
        }

        internal static bool IsPlayerInCourse(int userId, ushort courseId)
        {
            return CourseCyclists.ContainsKey(courseId) && CourseCyclists[courseId].Cyclists.ContainsKey(userId);
        }

        internal static int PlayerCount(ushort courseId)
        {
            if (CourseCyclists.ContainsKey(courseId))
            {
                return CourseCyclists[courseId].Cyclists.Count;
            }
            return 0;
        }

        internal static bool AreRemoteUsersInCourses()
        {
            // This uses a non-short-circuit &, so both sides are always evaluated; the result is
            // the same as with &&.
            return CourseCyclists.Values.Where(ci => ci.CourseId != 0 & ci.Cyclists.Count > 0).Any();
        }

        internal static List<int> GetSortedRankingIdList(ushort courseId)
        {
            if (!CourseCyclists.ContainsKey(courseId))
            {
                Log.Error($"GetSortedRankingIdList for course {courseId} requested, but it's empty.");
                return new List<int>();
            }
            // form a list with all cyclists sorted by 1. passed waypoint, 2. distance to the player, 3. speed, 4. wattperkg 5. name
            return CourseCyclists[courseId].Cyclists.Values.OrderByDescending(rc => rc.AbsoluteVisitedWaypointCount).ThenBy(rc => rc.DistanceToPlayer()).ThenByDescending(rc => rc.Speed).ThenByDescending(rc => rc.WattPerKg).ThenBy(rc => rc.Name).Select(rc => rc.Id).ToList();
        }

        internal static List<Cyclist> GetSortedRankingCyclistList(ushort courseId)
        {
            if (!CourseCyclists.ContainsKey(courseId))
            {
                Log.Error($"GetSortedRankingCyclistList for course {courseId} requested, but it's empty.");
                return new List<Cyclist>();
            }
            // form a list with all cyclists sorted by 1. passed waypoint, 2. distance to the player, 3. speed, 4. wattperkg 5. name
            return CourseCyclists[courseId].Cyclists.Values.OrderByDescending(rc => rc.AbsoluteVisitedWaypointCount).ThenBy(rc => rc.DistanceToPlayer()).ThenByDescending(rc => rc.Speed).ThenByDescending(rc => rc.WattPerKg).ThenBy(rc => rc.Name).ToList();
        }

        internal static void Clear()
        {
            // the player quitted the whole game, just clear all remote cyclists
            CourseCyclists.Clear();
            OnRankingUpdateRequested?.Invoke(Multiplayer.RemotePlayerEvent.Leave);
        }

        private static RemoteCyclist GetLastRemoteCyclist(ushort courseId)
        {
            // form a list with all remote cyclists sorted by 1. passed waypoint, 2. distance to the player, 3. speed, 4. wattperkg 5. name
            return (RemoteCyclist)CourseCyclists[courseId].Cyclists.Values.Where(rc => (rc is RemoteCyclist)).OrderByDescending(rc => rc.AbsoluteVisitedWaypointCount).ThenBy(rc => rc.DistanceToPlayer()).ThenByDescending(rc => rc.Speed).ThenByDescending(rc => rc.WattPerKg).ThenBy(rc => rc.Name).LastOrDefault();
        }

        internal static bool FindCyclist(int userId, out Cyclist cyclist, out ushort courseId)
        {
            courseId = 0;
            cyclist = null;
            // The first match wins; RelocateCyclist keeps each id in only one course, so there
            // should never be more than one.
            var r = CourseCyclists
                .Where(course => course.Value.Cyclists.ContainsKey(userId))
                .Select(pair => new { courseId = pair.Key, cyclist = pair.Value.Cyclists[userId] })
                .FirstOrDefault();
            if (r != null)
            {
                courseId = r.courseId;
                cyclist = r.cyclist;
                return true;
            }
            return false;
        }

        internal static List<Cyclist> GetAllRemoteCyclists()
        {
            return CourseCyclists.Values.SelectMany(course => course.Cyclists.Values).ToList();
        }

        internal static bool GetLastPlayerPosition(ushort courseId, out Vector3 lastPlayerPosition, out int lastPlayerWaypointIndex)
        {
            // returns a position of the last remote cyclist;
            // the local player is excluded
            bool foundPlayer = false;
            lastPlayerPosition = Vector3.Zero;
            lastPlayerWaypointIndex = -1;
            if (CourseCyclists.ContainsKey(courseId) && CourseCyclists[courseId].Cyclists.Count > 0)
            {
                RemoteCyclist lastRemoteCyclist = GetLastRemoteCyclist(courseId);
                // The local id is also checked here, because a RemoteCyclist could carry the local
                // id.
                if (lastRemoteCyclist != null && lastRemoteCyclist.Id != Multiplayer.LocalId)
                {
                    // The spot is moved 2 m on X and Y so a ped placed there does not overlap the
                    // last rider.
                    lastPlayerPosition.X = lastRemoteCyclist.Position.X + 2;
                    lastPlayerPosition.Y = lastRemoteCyclist.Position.Y + 2;
                    lastPlayerPosition.Z = lastRemoteCyclist.Position.Z;
                    lastPlayerWaypointIndex = lastRemoteCyclist.AbsoluteVisitedWaypointCount;
                    foundPlayer = true;
                }
            }
            return foundPlayer;
        }

        internal static string ToString()
        {
            string str = string.Empty;
            foreach (Cyclist cyclist in GetAllRemoteCyclists())
            {
                str += $"{cyclist.Name} riding {cyclist.Course?.Name} his wpt {cyclist.AbsoluteVisitedWaypointCount}\n";
            }
            return str;
        }

        internal static void RemoveCourse(ushort courseId)
        {
            if (CourseCyclists.ContainsKey(courseId))
            {
                CourseCyclists.Remove(courseId);
            }
        }

        /// <summary>
        /// Takes the ended course from every cyclist that holds it.
        /// </summary>
        internal static void ClearCourse(Course course)
        {
            foreach (Cyclist cyclist in GetAllRemoteCyclists().Where(c => c.Course == course))
            {
                cyclist.ClearCourse();
            }
        }

        internal static void VisualUpdate()
        {
            foreach (Cyclist cyclist in GetAllRemoteCyclists())
            {
                cyclist.Update(Game.Player.Character.Position);
            }
        }
    }

    internal abstract class Cyclist
    {
        private Vector3 _position;
        internal abstract string Name { get; }
        internal abstract float Weight { get; } // Cyclist Weight (in kg, e.g., 85.5)
        internal abstract ushort FTP { get; } // Cyclist FTP in watts
        internal abstract ushort Power { get; } // Current power in watts
        internal abstract float WattPerKg { get; } // W/kg 
        internal abstract float Speed { get; } // Speed in m/s
        internal abstract byte Cadence { get; } // RPM
        internal abstract float Distance { get; } // Current distance in meters
        internal abstract System.Drawing.Color Color { get; } // displayed bb color
        internal abstract byte EnergyPct { get; } // bot's energy in %
        internal abstract float DistanceToPlayer();
        internal abstract void Update(Vector3 playerPosition);
        internal int Id { get; set; }
        internal Ped Ped { get; set; }
        internal int Money { get; set; }
        internal ushort Rank { get; set; }
        internal virtual Vector3 Position
        {
            get
            {
                if (Ped != null && Ped.Position != Vector3.Zero)
                {
                    return Ped.Position;
                }
                else
                {
                    return _position;
                }
            }
            set
            {
                _position = value;
            }
        }

        internal int AbsoluteVisitedWaypointCount { get; set; }

        internal Course Course => _course;
        protected Course _course { get; set; }
        /// <summary>
        /// Maps the ever-growing count onto the course. With 10 waypoints and count 23, this gives
        /// index 3 forward and 6 in reverse.
        /// </summary>
        protected int courseWaypointIndex {
            get
            {
                if (_course == null)
                {
                    return 0;
                }
                else if (!_course.Reverse)
                {
                    return AbsoluteVisitedWaypointCount % _course.WaypointCount;
                }
                else
                {
                    return _course.WaypointCount - 1 - (AbsoluteVisitedWaypointCount % _course.WaypointCount);
                }
            }
        }
        /// <summary>
        /// The waypoint of a visited count, mapped as courseWaypointIndex maps
        /// AbsoluteVisitedWaypointCount.
        /// </summary>
        private Vector3 waypointAt(int count) => _course.GetWaypointAt(_course.Reverse ? _course.WaypointCount - 1 - count % _course.WaypointCount : count);
        public bool Retired { get; protected set; }
        public Cyclist(int id, Course course)
        {
            Id = id;
            Retired = false;
            _course = course;
            AbsoluteVisitedWaypointCount = _course.AbsoluteVisitedWaypointCount;
        }
        public Cyclist()
        {
            Retired = false;
        }

        public void SetCourse(Course course)
        {
            if (course == null || course != _course)
            {
                _course = course;
            }
        }

        public void ClearCourse()
        {
            _course = null;
        }

        public float DistanceToPosition(Vector3 targetPosition, float targetHeading)
        {
            // A rider with no usable course sorts as far away.
            if (Retired || _course == null || courseWaypointIndex < 0)
            {
                return float.MaxValue; // or whatever indicates "far away"
            }

            float distanceToGo = 0;
            float distanceToWaypoint, distanceFromPlayerToWaypoint, distanceFromWaypointToCyclist;
            // On the same leg, the difference between the two travel distances to the shared
            // waypoint gives the gap. It is negative when the cyclist is closer to the waypoint,
            // meaning it is ahead.
            if (AbsoluteVisitedWaypointCount == _course.AbsoluteVisitedWaypointCount)
            {
                Vector3 targetWaypoint = _course.GetWaypointAt(courseWaypointIndex);
                distanceToWaypoint = World.CalculateTravelDistance(Position, targetWaypoint);
                distanceFromPlayerToWaypoint = World.CalculateTravelDistance(targetPosition, targetWaypoint);
                distanceToGo = distanceToWaypoint - distanceFromPlayerToWaypoint;
                // 100000 is the value logged when the travel distance could not be computed.
                if (distanceToWaypoint == 100000)
                {
                    Log.Debug($"Distance from {Name} {Position} to position {targetPosition} is {distanceToGo} dtw={distanceToWaypoint} dfptw={distanceFromPlayerToWaypoint}");
                }
            }
            else if (AbsoluteVisitedWaypointCount > _course.AbsoluteVisitedWaypointCount)
            {
                // cyclist is ahead; 
                Log.Debug($"Local wpt for {Name} is {AbsoluteVisitedWaypointCount} course wpt is {_course.CurrentWaypointIndex}");
                Vector3 playerWaypoint = _course.GetWaypointAt(_course.CurrentWaypointIndex);
                distanceFromPlayerToWaypoint = World.CalculateTravelDistance(targetPosition, playerWaypoint);
                distanceFromWaypointToCyclist = 0;
                // This sums the waypoint-to-waypoint legs between the two counts, each count mapped
                // to its waypoint by waypointAt.
                for (int i = _course.AbsoluteVisitedWaypointCount; i < AbsoluteVisitedWaypointCount - 1; i++)
                {
                    distanceFromWaypointToCyclist += World.CalculateTravelDistance(waypointAt(i), waypointAt(i + 1));
                }
                // from the last waypoint the cyclist passed
                distanceToWaypoint = World.CalculateTravelDistance(waypointAt(AbsoluteVisitedWaypointCount - 1), Position);
                // player side
                distanceToGo = -1 * (distanceFromPlayerToWaypoint + distanceFromWaypointToCyclist + distanceToWaypoint);
            }
            else if (AbsoluteVisitedWaypointCount < _course.AbsoluteVisitedWaypointCount)
            {
                // player is ahead; in >0 player side
                Vector3 targetWaypoint = _course.GetWaypointAt(courseWaypointIndex);
                distanceToWaypoint = World.CalculateTravelDistance(Position, targetWaypoint);
                distanceFromWaypointToCyclist = 0;
                for (int i = AbsoluteVisitedWaypointCount; i < _course.AbsoluteVisitedWaypointCount - 1; i++)
                {
                    distanceFromWaypointToCyclist += World.CalculateTravelDistance(waypointAt(i), waypointAt(i + 1));
                }
                distanceFromPlayerToWaypoint = World.CalculateTravelDistance(waypointAt(_course.AbsoluteVisitedWaypointCount - 1), targetPosition);
                distanceToGo = distanceFromPlayerToWaypoint + distanceFromWaypointToCyclist + distanceToWaypoint;
            }
            // distance is effectively zero, but check for player and cyclist position / heading
            // if local is ahead, in the positive direction.
            if (Math.Abs(distanceToGo) < 50)
            {
                int sign = 0;
                if (distanceToGo == 0)
                {
                    Vector2 cyclistPos = new Vector2(Position.X, Position.Y);
                    Vector2 playerPos = new Vector2(targetPosition.X, targetPosition.Y);
                    // For an exact tie, the heading toward the cyclist is compared with the
                    // player's heading. A difference over 90 degrees, wrapped at 360, means the
                    // cyclist is behind, giving a positive sign.
                    if (Math.Abs(((cyclistPos - playerPos).ToHeading() - targetHeading + 540) % 360 - 180) > 90)
                    {
                        sign = 1;
                    } else
                    {
                        sign = -1;
                    }
                } else
                {
                    sign = Math.Sign(distanceToGo);
                }
                distanceToGo = World.GetDistance(Position, targetPosition) * sign;
            }
            return distanceToGo;
        }

        protected void NextWaypointIndex()
        {
            Log.Debug("Incrementing " + Name + " AbsoluteVisitedWaypointCount to " + (AbsoluteVisitedWaypointCount + 1));
            AbsoluteVisitedWaypointCount++;
        }
    }
}
