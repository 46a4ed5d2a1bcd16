// SoltaRexScript, multiplayer: the relay connection while the mod is active, the leaderboard and the
// stats view, the join-ride item and the chat key, the bots on the course, and the cheering crowd and
// the defensive behaviour while riding.
using System;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.UI;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        /// <summary>
        /// Built once in InitMultiplayer. Its ranking is rebuilt when RemotePlayers asks for it,
        /// and it is updated each tick only while someone is on the current course.
        /// </summary>
        private LeaderBoardView leaderBoard;
        private StatsView statsView;
        /// <summary>
        /// Set by the join-ride item: the next course started takes the rider to the last rider on it.
        /// </summary>
        private bool joiningRide;

        partial void InitMultiplayer()
        {
            Multiplayer.Configure(Game.Player.Name);
            // A connection is retried only when none is open, so activating the mod again while
            // connected keeps the existing link.
            ModActivated += () =>
            {
                if (!Multiplayer.IsConnected)
                    Multiplayer.NetworkConnectionRetry();
            };
            // Deactivating the mod only removes the crowd; the relay connection stays open until
            // the script stops.
            ModDeactivated += CheeringCrowd.Deinitialize;
            ScriptStopping += () =>
            {
                CheeringCrowd.Deinitialize();
                Multiplayer.Disconnect();
            };

            leaderBoard = new LeaderBoardView(new SizeF(0.15f, 0.25f)) { Centered = false };
            // The event argument is ignored: the ranking is always rebuilt for the current course,
            // and nothing happens when no course is current.
            RemotePlayers.OnRankingUpdateRequested += remoteEvent =>
            {
                if (Multiplayer.CurrentCourse != null)
                    leaderBoard.UpdateRanking(Multiplayer.CurrentCourse.Id);
            };
            // Hidden until the first stats arrive. Each OnPlayerStats replaces the cyclist shown
            // and makes the view visible, and nothing in this file hides it again.
            statsView = new StatsView(new PointF(1075, 190), new SizeF(0.15f, 0.05f)) { Visible = false };
            Multiplayer.OnPlayerStats += cyclist =>
            {
                statsView.Cyclist = cyclist;
                statsView.Visible = true;
            };

            Menus.SetJoinMultiplayerHandler((sender, args) =>
            {
                ushort courseId = RemotePlayers.CourseIdWithMostPlayers();
                // The join is refused with a ticker when no remote user is in any course, or when
                // IsPlayerAloneInCourse holds for the local id on the chosen course. Nothing is
                // loaded then, and joiningRide stays false.
                if (!RemotePlayers.AreRemoteUsersInCourses() || RemotePlayers.IsPlayerAloneInCourse(Multiplayer.LocalId, courseId))
                {
                    Notification.PostTicker(Utils.Format(Strings.NoRidersPresent), true, true);
                    return;
                }
                // The flag must be set before LoadCourse, because the CourseStarted handler below
                // reads it to move the rider to the last rider's position.
                joiningRide = true;
                courseRetriever.LoadCourse(courseId);
            });
            KeyInputManager.AddKeyAction(KeyAction.ChatKey, p => Multiplayer.ShowChatInterface(true));

            CourseStarted += startedCourse =>
            {
                // The teleport keeps the current heading, and the course is fast-forwarded past
                // the waypoints that rider has reached. The flag is cleared on every course start,
                // even when no position is found, so a course started later never teleports.
                if (joiningRide && RemotePlayers.GetLastPlayerPosition(startedCourse.Id, out Vector3 position, out int waypointCount))
                {
                    TeleportRider(position, Game.Player.Character.Heading);
                    startedCourse.FastForward(waypointCount);
                    Log.Information($"Joined the ride on {startedCourse.Name} at {position}, waypoint {waypointCount}");
                }
                joiningRide = false;
                BotGang.CreateBots(startedCourse);
                if (BotGang.GetLocalBots().Any())
                    Notification.PostTicker(Utils.Format(Strings.BotsAdded), true, true);
            };
            CourseEnded += BotGang.RemoveAllBots;
        }

        partial void TickMultiplayer()
        {
            RemotePlayers.VisualUpdate();
            if (Riding)
            {
                // Bots get power per kilogram, with negative power clamped to 0 first. For
                // example, 250 W at a UserWeight of 75 gives 3.33; -20 W gives 0.
                // DefensiveBehavior below gets the raw power, negative values included.
                BotGang.Update(Math.Max(0, DataTransceiver.Power_w) / Config.UserWeight, DataTransceiver.Cadence_rpm, Game.Player.Character);
                // The slope is passed divided by 100, so 5 becomes 0.05.
                CheeringCrowd.Update(slope / 100f, Game.Player.Character);
                DefensiveBehavior.Update(DataTransceiver.Power_w);
            }
            if (Multiplayer.CurrentCourse != null && RemotePlayers.IsAnyPlayerInCourse(Multiplayer.CurrentCourse.Id))
                leaderBoard.Update();
            statsView.Draw();
        }
    }
}
