using System;
using System.Linq;
using SoltaRex.Courses;
using GTA;
using GTA.Math;

namespace SoltaRex
{
    /// <summary>
    /// Base rider tracked along a course by a count of waypoints visited, which keeps growing
    /// across laps.
    /// </summary>
    class Cyclist
    {
        public string Name;
        public long Id;
        public int AbsoluteVisitedWaypointCount;
        public bool Retired { get; protected set; }

        private Ped _ped;
        protected Courses.Course _course;
        private Vector3 _position;
        public Ped Ped
        {
            get { return _ped; }
        }

        public Vector3 Position
        {
            get
            {
                // Falls back to the stored position when there is no ped or the ped reports the
                // origin.
                if (Ped != null && Ped.Position != Vector3.Zero)
                {
                    return Ped.Position;
                }
                return _position;
            }
            set
            {
                _position = value;
            }
        }
        public Courses.Course Course
        {
            get
            {
                return _course;
            }
        }

        /// <summary>
        /// Maps the growing count onto the course; in reverse the list is walked from the end, so
        /// count 0 on 10 waypoints gives index 9.
        /// </summary>
        protected int courseWaypointIndex
        {
            get
            {
                if (_course != null)
                {
                    if (!_course.Reverse)
                    {
                        return AbsoluteVisitedWaypointCount % _course.WaypointCount;
                    }
                    else
                    {
                        return _course.WaypointCount - 1 - (AbsoluteVisitedWaypointCount % _course.WaypointCount);
                    }
                }
                // Not racing
                return 0;
            }
        }

        /// <summary>
        /// The waypoint of a visited count, mapped as courseWaypointIndex maps
        /// AbsoluteVisitedWaypointCount.
        /// </summary>
        private Vector3 waypointAt(int count) => _course.GetWaypointAt(_course.Reverse ? _course.WaypointCount - 1 - count % _course.WaypointCount : count);

        /// <summary>
        /// Starts at the course's current count, so the rider begins level with the player. course
        /// must not be null.
        /// </summary>
        public Cyclist(long id, Courses.Course course)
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

        public void SetCourse(Courses.Course course)
        {
            _course = course;
        }
        public void ClearCourse()
        {
            _course = null;
        }


        public float DistanceToPlayer(Ped player)
        {
            return DistanceToPosition(player.Position, player.Heading);
        }
        /// <summary>
        /// Signed distance along the course: positive means this rider is behind the target.
        /// Retired or course-less riders return Single.MaxValue, which counts as far away.
        /// </summary>
        public float DistanceToPosition(Vector3 targetPosition, float targetHeading)
        {
            if (Retired || _course == null || courseWaypointIndex < 0)
            {
                return Single.MaxValue;
            }

            float currentDistToTarget = 0;

            if (AbsoluteVisitedWaypointCount == _course.AbsoluteVisitedWaypointCount)
            {
                var targetWayPoint = _course.GetWaypointAt(courseWaypointIndex);
                float distFromMeToWp = World.CalculateTravelDistance(Position, targetWayPoint);
                float distFromTargetToWp = World.CalculateTravelDistance(targetPosition, targetWayPoint);

                currentDistToTarget = distFromMeToWp - distFromTargetToWp;
            }
            else if (AbsoluteVisitedWaypointCount > _course.AbsoluteVisitedWaypointCount)
            {
                // Close to the destione waypoint and past it

                var closestWpIndex = _course.CurrentWaypointIndex;
                var closestWpPos = _course.GetWaypointAt(closestWpIndex);
                // Dist from target to closest wp
                float distFromTargetToWp = World.CalculateTravelDistance(targetPosition, closestWpPos);

                // Distance traversed since last waywpoint was visited
                float distTraversed = 0;
                // Sums the legs between the waypoints passed since the course's count, each count
                // mapped to its waypoint by waypointAt.
                for (int i = _course.AbsoluteVisitedWaypointCount; i < AbsoluteVisitedWaypointCount - 1; i++)
                {
                    distTraversed += World.CalculateTravelDistance(waypointAt(i), waypointAt(i + 1));
                }

                // Dist from closest wp to myself
                float distFromWpToMe = World.CalculateTravelDistance(closestWpPos, Position);

                // We're past the waypoint, set it as negative as other bots have not reached it yet
                currentDistToTarget = -1 * (distFromTargetToWp + distTraversed + distFromWpToMe);

            }
            else if (AbsoluteVisitedWaypointCount < _course.AbsoluteVisitedWaypointCount)
            {
                // Far behind the destination waypoint
                var closestWpPos = _course.GetWaypointAt(courseWaypointIndex);
                float distFromMeToWp = World.CalculateTravelDistance(Position, closestWpPos);

                // Distance traversed since last waywpoint was visited
                float distTraversed = 0;
                for (int i = AbsoluteVisitedWaypointCount; i < _course.AbsoluteVisitedWaypointCount - 1; i++)
                {
                    distTraversed += World.CalculateTravelDistance(waypointAt(i), waypointAt(i + 1));
                }

                // Dist from target to closest wp
                float distFromTargetToWp = World.CalculateTravelDistance(waypointAt(_course.AbsoluteVisitedWaypointCount - 1), targetPosition);
                

                currentDistToTarget = distFromTargetToWp + distTraversed + distFromMeToWp;
            }

            // Within 50 units the route estimate is replaced by straight-line distance, keeping
            // only the sign.
            if(Math.Abs(currentDistToTarget)<50) {

                int sign = 0;
                if(currentDistToTarget == 0)
                {
                    // Sometimes the wps are too close, on the same position and the relativepos to the waypoint doesnt work
                    // Try to see if rider is in front/behind of the target rider by comparing the headings.
                    Vector2 pos = new Vector2(Position.X, Position.Y);
                    Vector2 targetPos = new Vector2(targetPosition.X, targetPosition.Y);
                    // A heading difference above 90°, wrapped at 360, puts this rider behind.
                    if (Math.Abs(((pos - targetPos).ToHeading() - targetHeading + 540f) % 360f - 180f) > 90f)
                    {
                        sign = 1;
                    }
                    else
                    {
                        sign = -1;
                    }
                } else
                {
                    sign = Math.Sign(currentDistToTarget);
                }                    
                currentDistToTarget = World.GetDistance(Position, targetPosition) * sign;
            }

            return currentDistToTarget;

        }

        public void AssignPed(Ped ped)
        {
            _ped = ped;
        }

        protected void NextWaypointIndex()
        {
            AbsoluteVisitedWaypointCount++;
        }
    }
}
