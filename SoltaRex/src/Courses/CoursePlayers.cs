/*
 * Tracks which users are in which course in one static table keyed by course id, shared by every
 * caller. Joining creates a course's entry on first use, and leaving removes the user from each
 * course. Emptied entries stay in the table, so later lookups still find those courses with zero
 * players.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoltaRex.Courses
{
    public static class CoursePlayers
    {
        private static Dictionary<ushort, CoursePlayersInfo> CoursePlayersTable = new Dictionary<ushort, CoursePlayersInfo>();

        public static void UserJoinsCourse(ushort courseId, long userId)
        {
            // Id 0 is never stored, which is what lets CourseIdWithMostPlayers use 0 to mean no
            // course.
            if (courseId > 0)
            {
                if (!CoursePlayersTable.ContainsKey(courseId))
                {
                    CoursePlayersTable.Add(courseId, new CoursePlayersInfo());
                    CoursePlayersTable[courseId].Id = courseId;
                }

                // The set ignores a repeated join, and joining does not remove the user from other
                // courses.
                CoursePlayersTable[courseId].RemotePlayer.Add(userId);
            }
        }

        public static void UserLeavesCourse(long userId)
        {
            // The table is keyed by course rather than user, so every course is scanned.
            foreach (CoursePlayersInfo info in CoursePlayersTable.Values)
            {
                if (info.RemotePlayer.Contains(userId))
                {
                    info.RemotePlayer.Remove(userId);
                }
            }
        }

        public static bool AnyPlayerInCourse()
        {
            return CoursePlayersTable.Values.Any(coursePlayersInfo => coursePlayersInfo.RemotePlayer.Count > 0);
        }

        public static bool AnyPlayerInCourse(ushort courseId)
        {
            return CoursePlayersTable.ContainsKey(courseId) && CoursePlayersTable[courseId].RemotePlayer.Count > 0;
        }

        public static ushort CourseIdWithMostPlayers()
        {
            // 0, the id no course has, while no one has joined a course.
            return CoursePlayersTable.Values.OrderByDescending(ci => ci.RemotePlayer.Count).FirstOrDefault()?.Id ?? 0;
        }

        public static List<long> GetPlayerIdsInCourse(ushort courseId)
        {
            // An unknown course gives null, but a course everyone has left gives an empty list.
            if (!CoursePlayersTable.ContainsKey(courseId))
            {
                return null;
            }

            // A copy is returned, so callers cannot change the stored set.
            return CoursePlayersTable[courseId].RemotePlayer.ToList();
        }

        public static bool IsPlayerInCourse(long playerId, ushort courseId)
        {
            return CoursePlayersTable.ContainsKey(courseId) && CoursePlayersTable[courseId].RemotePlayer.Contains(playerId);
        }

        public static int PlayerCount(ushort courseId)
        {
            if(CoursePlayersTable.ContainsKey(courseId))
            {
                return CoursePlayersTable[courseId].RemotePlayer.Count;
            }

            return 0;
        }

        private class CoursePlayersInfo
        {
            public ushort Id;
            public HashSet<long> RemotePlayer = new HashSet<long>();
        }
    }
}
