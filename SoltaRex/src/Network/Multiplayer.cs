/*
 * Connects the mod to a RageCoop server and exchanges cycling data through custom events.
 * Configure must run first. It sets the client settings, subscribes the connection and tick
 * handlers, registers one handler per message hash, and creates the timers that SendNetworkUpdate
 * polls. On each tick, once the data transceiver is ready and the client is connected, the
 * low-rate timer sends the local user metrics, a course ranking when players share the course, and
 * a sync packet for each networked local bot. While disconnected, it retries the connection at a
 * growing interval. Incoming messages update RemotePlayers and BotGang, filtered by the current
 * course, and LocalId separates local data from remote data.
 */
using GTA;
using GTA.Math;
using GTA.UI;
using RageCoop.Client;
using RageCoop.Client.Scripting;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static SoltaRex.SoltaRexScript;
using static SoltaRex.Properties.Strings;
using RageCoop.Core.Scripting;
using GTBikeNetworkMessages;
using SoltaRex.Network.Types;
using System.Reflection;

namespace SoltaRex.Network
{
    using SoltaRex.Courses;

    internal static class Multiplayer
    {
        internal const int NETWORK_HIGHRATE_INTERVAL = 250; // ms
        internal const int NETWORK_LOWRATE_INTERVAL = 1000; // ms
        /// <summary>
        /// Base retry delay, which SendNetworkUpdate multiplies by the retry count: a count of 1
        /// gives 5000 ms and a count of 3 gives 15000 ms.
        /// </summary>
        internal const int NETWORK_CONNECTION_RETRY_INTERVAL = 5000; // ms

        // Event handler and return arguments
        public delegate void StatsReceivedEvent(Cyclist c);
        /// <summary>
        /// Raised with the local cyclist after a stats message has updated its money and rank.
        /// </summary>
        public static event StatsReceivedEvent OnPlayerStats;
        /// <summary>
        /// Counts local disconnections since the last successful connection. It is reset to 0 on
        /// connect, and any value above 0 allows retries in SendNetworkUpdate.
        /// </summary>
        private static uint networkConnectionRetryCount = 0;
        /// <summary>
        /// True while API.Connect is outstanding. It blocks further retries until the local connect
        /// or disconnect handler clears it.
        /// </summary>
        private static bool networkConnectionPending = false;

        internal enum RemotePlayerEvent
        {
            Update,
            Leave,
            Show
        }

        internal class PositionAndName
        {
            internal string Username;
            internal Vector3 Position;
        }

        /// <summary>
        /// Null when no course is active; course-specific messages are then ignored.
        /// </summary>
        internal static Course CurrentCourse { get; set; }
        internal static Activity CurrentActivity { get; set; }
        internal static int PlayerCount { get { return API.PlayerCount; } }
        internal static bool IsConnected { get { return API.IsOnServer; } }
        /// <summary>
        /// Stays 0 until the local connection handler assigns it.
        /// GetUserMetricsMessageFromCurrentData treats 0 as having no ID.
        /// </summary>
        internal static int LocalId { get; private set; } = 0;
        internal static bool IsChatFocused { get { return API.IsChatFocused; } }


        internal static void Configure(string Username)
        {
            API.Settings.Interactive = false;
            API.Settings.DisableTraffic = false;
            API.Settings.FlipMenu = true;
            API.Settings.ShowPlayerNameTag = true;
            API.Settings.WorldPedSoftLimit = 100;
            API.Settings.WorldVehicleSoftLimit = 100;

            API.Settings.Username = Username;
            API.Settings.SyncRadius = 500f;
            API.Settings.SyncOnlyRelevant = true;
            API.Settings.DataDirectory = Config.UserDataPath;
            API.Settings.DisableAlternatePause = true;

            API.Settings.Save();

            // Disconnect removes each of these subscriptions. Because += adds a handler each time,
            // calling Configure twice would run every handler twice.
            API.Events.OnPlayerConnected += OnNetworkConnection;
            API.Events.OnPlayerDisconnected += OnNetworkDisconnection;
            API.Events.OnLocalPlayerConnected += OnLocalConnection;
            API.Events.OnLocalPlayerDisconnected += OnLocalDisconnection;
            API.Events.OnTick += SendNetworkUpdate;

            // Custom events are identified by a Uint32 hash-code
            API.RegisterCustomEventHandler(new UserMetricsMessage().GetMessageHash(), UserMetricsReceived);
            API.RegisterCustomEventHandler(new CourseRankingMessage().GetMessageHash(), CourseRankingReceived);
            API.RegisterCustomEventHandler(new BotSyncMessage().GetMessageHash(), BotSyncReceived);
            API.RegisterCustomEventHandler(new BotControlMessage().GetMessageHash(), BotControlReceived);
            API.RegisterCustomEventHandler(new PlayerStatsMessage().GetMessageHash(), PlayerStatsReceived);

            // These names are the keys that SendNetworkUpdate passes to Timer.timedOut.
            Timer.Add("NETWORK_HIGHRATE_UPDATE", NETWORK_HIGHRATE_INTERVAL);
            Timer.Add("NETWORK_LOWRATE_UPDATE", NETWORK_LOWRATE_INTERVAL);
            Timer.Add("NETWORK_CONNECTION_RETRY", NETWORK_CONNECTION_RETRY_INTERVAL);
        }

        private static void UserMetricsReceived(CustomEventReceivedArgs obj)
        {
            UserMetricsMessage m = new UserMetricsMessage(obj);

            int playerId = m.CyclistId;

            // The server echoes the local player's own metrics back. In that case only the local
            // cyclist is refreshed, and only when the course matches.
            if (playerId != LocalId) // Remote player
            {
                // Remote metrics are applied only when RageCoop knows the player ID; otherwise the
                // message is logged and dropped.
                if (API.GetPlayer(playerId) != null)
                {
                    RemotePlayers.UpdateRemoteCyclist(playerId, m, CurrentCourse);
                    UpdateMultiplayerMenuOption();
                }
                else
                {
                    Log.Error($"Coop get player is null for id {playerId} local ID is {LocalId}");
                }
            }
            else // Local player
            {
                // With no current course, the null Id never equals the message's course, so
                // nothing is updated.
                if (CurrentCourse?.Id == m.CourseId) // Only Update local player if in the same course
                {
                    RemotePlayers.UpdateLocalCyclist(CurrentCourse);
                }
            }
        }

        private static void CourseRankingReceived(CustomEventReceivedArgs obj)
        {
            CourseRankingMessage rm = new CourseRankingMessage(obj);

            // A count of zero drops the course from RemotePlayers. The menu option is refreshed in
            // every case.
            if (rm.PlayerCount == 0)// Empty course now so remove identifier 
            {
                RemotePlayers.RemoveCourse(rm.CourseId);
            }
            UpdateMultiplayerMenuOption();
        }

        private static void BotControlReceived(CustomEventReceivedArgs args)
        {
            BotControlMessage bcm = new BotControlMessage(args);

            // Control messages for courses other than the current one are ignored.
            if (CurrentCourse != null && bcm.CourseId == CurrentCourse.Id)
            {
                if (bcm.Retire)
                {
                    // Bot is retiring, so remove it from the remote players list and the bot gang list
                    Log.Debug($"Bot {bcm.Id} is retiring from the course");
                    RemotePlayers.RemoveCyclist(bcm.Id);
                    BotGang.RemoveBot(bcm.Id);
                }
                else
                {
                    // A null result means there is no remote entry for the bot, and the message is
                    // then dropped.
                    RemoteCyclist remoteBot = RemotePlayers.UpdateRemoteBotCyclist(bcm.Id, CurrentCourse);

                    if (remoteBot != null)
                    {
                        remoteBot.BotControl = bcm;
                        // The byte type is cast to Bot.BotType to choose the ped colour and blip
                        // colour.
                        SetPedProperties(bcm.Id, bcm.Name, Bot.GetColorForType((Bot.BotType)bcm.Type), Bot.GetBlipColorForType((Bot.BotType)bcm.Type));
                        BotGang.UpdateOrCreateRemoteBot(bcm, remoteBot);
                    }
                }
            }
        }

        private static void BotSyncReceived(CustomEventReceivedArgs obj)
        {
            BotSyncMessage m = new BotSyncMessage(obj);

            // Get remote player from player Id
            if (CurrentCourse != null && m.CourseId == CurrentCourse.Id && RemotePlayers.IsPlayerInCourse(m.CyclistId, m.CourseId))
            {
                RemoteCyclist remoteBot = RemotePlayers.UpdateRemoteBotCyclist(m.CyclistId, CurrentCourse);
                if (remoteBot != null)
                {
                    // Update the bot attributes
                    remoteBot.BotSync = m;
                }
            }
            else if (!RemotePlayers.IsPlayerInCourse(m.CyclistId, m.CourseId))
            {
                // Reached only when the bot is unknown for that course. A known bot's sync for
                // another course is dropped without logging.
                Log.Warning($"Received a bot sync for bot {m.CyclistId} that is not in the remote players list of course {m.CourseId}");
            }
        }

        private static void PlayerStatsReceived(CustomEventReceivedArgs obj)
        {
            PlayerStatsMessage psm = new PlayerStatsMessage(obj);
            // Only stats addressed to the local ID are applied; all others are ignored.
            if (psm.Id == LocalId)
            {
                Cyclist c = RemotePlayers.GetCyclist(psm.Id);
                if (c != null)
                {
                    c.Money = psm.Money;
                    c.Rank = psm.Rank;
                    OnPlayerStats?.Invoke(c);
                }
            }
        }

        /// <summary>
        /// Coop specific user data and Leaderboard send
        /// </summary>
        internal static void SendNetworkUpdate()
        {
            // Nothing is sent or retried until the data transceiver reports it is ready.
            if (DataTransceiver.IsDTOK)
            {
                if (IsConnected)
                {
                    Timer.timedOut("NETWORK_HIGHRATE_UPDATE");

                    // Check for a low-frequency network update
                    if (Timer.timedOut("NETWORK_LOWRATE_UPDATE"))
                    {
                        // The result is null before a local ID is assigned, so no metrics go out
                        // before that.
                        UserMetricsMessage m = GetUserMetricsMessageFromCurrentData();
                        if (m != null)
                        {
                            API.SendCustomEvent(m.GetMessageHash(), m.ToCustomEventArgs());
                        }

                        // Ranking message
                        if (CurrentCourse != null)
                        {
                            // A ranking is sent only when RemotePlayers counts at least one player
                            // on this course.
                            if (RemotePlayers.PlayerCount(CurrentCourse.Id) > 0)
                            {
                                // Bots that have left are removed before the ranking list is
                                // built.
                                BotGang.RemoveLeftBots();
                                CourseRankingMessage m2 = new CourseRankingMessage
                                {
                                    CourseId = CurrentCourse.Id,
                                    Ranking = RemotePlayers.GetSortedRankingIdList(CurrentCourse.Id).ToArray(),
                                };
                                // The count is taken from the array length and cast to ushort.
                                m2.PlayerCount = (ushort)m2.Ranking.Length;

                                // Safety check on empty ranking to avoid process error when no sync potential error
                                if (m2.Ranking.Length > 0)
                                {
                                    API.SendCustomEvent(m2.GetMessageHash(), m2.ToCustomEventArgs());
                                }
                                else
                                {
                                    Log.Warning("Leader board ranking is empty but current course is not null");
                                }
                            }

                            // Update the network for any locally owned bots in the current course
                            foreach (Bot b in BotGang.GetLocalBots())
                            {
                                // Retired bots and bots with sync turned off are skipped.
                                // OnLocalConnection turns sync off for every local bot.
                                if (b.IsNetworkSync && !b.Retired)
                                {
                                    // Uses the same packing as the user metrics. For example, a
                                    // speed of 12.34 becomes 123, capped at 255, and a distance of
                                    // 1500 becomes 15.
                                    BotSyncMessage m3 = new BotSyncMessage
                                    {
                                        CyclistId = b.Id,
                                        Weight = (ushort)(b.Weight * 10f),
                                        FTP = b.FTP,
                                        CourseAbsoluteCurrentWaypointIndex = b.AbsoluteVisitedWaypointCount,
                                        CourseId = CurrentCourse.Id,
                                        EnergyPct = b.EnergyPct,
                                        Power = b.Power,
                                        Speed = (byte)Math.Min(255, b.Speed * 10f),
                                        Cadence = b.Cadence,
                                        Distance = (ushort)(b.Distance / 100f),
                                        PositionX = b.Position.X,
                                        PositionY = b.Position.Y
                                    };

                                    API.SendCustomEvent(m3.GetMessageHash(), m3.ToCustomEventArgs());

                                }
                            }
                        }
                    }
                }
                else if (!IsConnected && Timer.timedOut("NETWORK_CONNECTION_RETRY") && networkConnectionRetryCount > 0 && !networkConnectionPending)
                {
                    // Runs only when disconnected, when the retry timer has expired, after at
                    // least one disconnection, and while no attempt is pending.
                    NetworkConnectionRetry();
                    // Re-adds the timer with an interval scaled by the retry count, so after two
                    // disconnections the next try waits 10000 ms.
                    Timer.Add("NETWORK_CONNECTION_RETRY", NETWORK_CONNECTION_RETRY_INTERVAL * networkConnectionRetryCount);
                }
            }
        }

        internal static void SendBotControlMessage(Bot b, bool retire)
        {
            // Retire set to true makes receivers drop the bot from their player and bot lists, as
            // BotControlReceived does.
            BotControlMessage m = new BotControlMessage
            {
                Id = b.Id,
                Name = b.Name,
                Type = (byte)b.Type,
                CourseId = b.Course.Id,
                Retire = retire,
            };
            API.SendCustomEvent(m.GetMessageHash(), m.ToCustomEventArgs());
        }

        private static UserMetricsMessage GetUserMetricsMessageFromCurrentData()
        {
            // Sanity check - we should have a player ID assigned from the server
            if (LocalId == 0) return null;

            // Bitmask of the active ride modifiers, each OR-ed in as its own bit.
            byte flags = 0;
            if (CurrentActivity?.Workout != null) flags |= (byte)BotDifficultyModifiers.Workout;
            if (UI.Menus.AutoPilot) flags |= (byte)BotDifficultyModifiers.AutoPilot;
            if (UI.Menus.AvoidObstacles) flags |= (byte)BotDifficultyModifiers.AvoidObstacles;

            // Fields are packed into fixed-size integers. A power of -1 becomes 0, weight is
            // multiplied by ten (72.5 becomes 725), and distance is divided by 100 (12345 m
            // becomes 123). With no course, CourseId is 0 and the waypoint index is -1.
            return new UserMetricsMessage
            {
                CyclistId = LocalId,
                Power = (ushort)(DataTransceiver.Power_w == -1 ? 0 : DataTransceiver.Power_w),
                FTP = (ushort)Config.UserFTP,
                Cadence = DataTransceiver.Cadence_rpm,
                // Tenths of m/s in a byte: 25.5 m/s and above send 255.
                Speed = (byte)Math.Min(255, DataTransceiver.Speed_ms * 10f),
                Weight = (ushort)(Config.UserWeight * 10f),
                Distance = (ushort)(DataTransceiver.TotalDistance_m / 100f),
                CourseId = CurrentCourse?.Id ?? 0,
                CourseAbsoluteCurrentWaypointIndex = CurrentCourse?.AbsoluteVisitedWaypointCount ?? -1,
                ConfigFlags = flags,
            };
        }

        private static void OnNetworkConnection(System.Object sender, RageCoop.Client.Player p)
        {
            Notification.PostTicker($"{Utils.Format(MultiplayerUserJoins, new object[] { p.Username })}", true, true);
            API.ShowPlayerList();
            Log.Information($"{p.Username} joined");
        }
        
        private static void OnLocalConnection(System.Object sender, EventArgs e)
        {
            // A successful connection resets the retry count. This stops retries and lets the next
            // disconnection notify the user again.
            Notification.PostTicker($"~g~{Utils.Format(MultiplayerConnect, new object[] { Config.MultiplayerServerURL, "" })}", true, true);
            networkConnectionRetryCount = 0;
            // The ID must be set before the metrics message below, which returns null while
            // LocalId is 0.
            LocalId = API.LocalPlayerID;

            // The message version is read from the assembly at this relative path and advertised
            // alongside the mod version.
            Version version = AssemblyName.GetAssemblyName("Scripts/GTBikeNetworkMessages.dll").Version;

            ClientFeaturesMessage cfm = new ClientFeaturesMessage
            {
                SoltaRexVersionMajor = Config.ModVersion.Major,
                SoltaRexVersionMinor = Config.ModVersion.Minor,
                MessagesVersionMajor = version.Major,
                MessagesVersionMinor = version.Minor,
                RockstarId = Utils.GetMD5Hash(CurrentPlayerRockstarID),
                RockstarName = Game.Player.Name,
            };

            // Update local cyclist straight away
            RemotePlayers.UpdateLocalCyclist(CurrentCourse);

            // Advertise the version details to others, and also send the first stats packet 
            // in case we already have a current course selected and we join midway
            API.SendCustomEvent(cfm.GetMessageHash(), cfm.ToCustomEventArgs());
            UserMetricsMessage m = GetUserMetricsMessageFromCurrentData();
            if (m != null) API.SendCustomEvent(m.GetMessageHash(), m.ToCustomEventArgs());

            // Network updates for local bots are switched off on connection
            foreach (Bot b in BotGang.GetLocalBots())
            {
                b.IsNetworkSync = false;
            }

            Log.Information("Connected to " + Config.MultiplayerServerURL);
            // Clearing the pending flag allows future retries once a later disconnection happens.
            networkConnectionPending = false;
        }

        private static void OnNetworkDisconnection(System.Object sender, RageCoop.Client.Player p)
        {
            Notification.PostTicker($"{Utils.Format(MultiplayerUserLeaves, new object[] { p.Username })}", true, true);
            // Remove player data
            RemotePlayers.RemoveCyclist(p.ID);            
            Log.Information($"{p.Username} is leaving");
        }

        private static void OnLocalDisconnection(System.Object sender, string reason)
        {
            // Only the first disconnection in a series notifies the user, hides the menu option,
            // and clears the local ID. Later failed retries just count up.
            if (networkConnectionRetryCount == 0)
            {
                Notification.PostTicker($"~r~{Utils.Format(MultiplayerDisconnect, new object[] { Config.MultiplayerServerURL, reason })}", true, true);
                UI.Menus.MultiplayerOptions(false);
                RemotePlayers.RemoveCyclist(LocalId);
                LocalId = 0;
            }
            // Incremented on every disconnection. A higher count both enables retries and
            // lengthens the gap between them.
            networkConnectionRetryCount++;
            networkConnectionPending = false;
            Log.Information($"Disconnected from " + Config.MultiplayerServerURL + ": " + reason);
        }

        internal static void NetworkConnectionRetry()
        {
            // A server value of "none", in any letter case, skips connecting and leaves the
            // pending flag false.
            if (Config.MultiplayerServerURL.ToUpper() == "NONE")
            {
                Log.Information($"Skipping network connection");
            }
            else
            {
                Log.Information($"Attempting network connection to " + Config.MultiplayerServerURL);
                // Set before connecting; the local connect or disconnect handler clears it.
                networkConnectionPending = true;
                try
                {
                    API.Connect(Config.MultiplayerServerURL);
                }
                catch (Exception exception)
                {
                    Log.Error(exception.Message + "\n" + exception.StackTrace);
                }
            }
        }

        internal static void UpdateMultiplayerMenuOption()
        {
            // The multiplayer option is shown only when remote users are on courses and the local
            // player is not on one.
            UI.Menus.MultiplayerOptions(RemotePlayers.AreRemoteUsersInCourses() && CurrentCourse == null);
        }

        internal static void Disconnect()
        {
            if (IsConnected)
            {
                API.Disconnect();
            }
            API.Events.OnPlayerConnected -= OnNetworkConnection;
            API.Events.OnPlayerDisconnected -= OnNetworkDisconnection;
            API.Events.OnLocalPlayerConnected -= OnLocalConnection;
            API.Events.OnLocalPlayerDisconnected -= OnLocalDisconnection;
            API.Events.OnTick -= SendNetworkUpdate;
        }

        internal static PositionAndName GetClosestPlayerPositionAndName(Vector3 Position)
        {
            RageCoop.Client.Player closestPlayer = null;
            float closestDistance = float.MaxValue;

            // Linear scan over all players. Strict less-than keeps the first of equal distances,
            // and an empty array ends with null.
            foreach (RageCoop.Client.Player client in API.GetPlayerArray())
            {
                float distance = World.GetDistance(Position, client.Position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestPlayer = client;
                }
            }

            if (closestPlayer != null)
            {
                return new PositionAndName
                {
                    Position = closestPlayer.Position,
                    Username = closestPlayer.Username
                };
            }
            return null;
        }

        internal static RageCoop.Client.Player GetPlayer(int Id)
        {
            return API.GetPlayer(Id);
        }

        internal static int GetPedNetworkId(Ped ped)
        {
            return API.GetPedNetworkId(ped);
        }

        internal static Ped GetPedById(int id)
        {
            return API.GetPedByNetworkId(id);
        }

        internal static void SetPedProperties(int id, string name, Color color, BlipColor blipColor)
        {
            API.SetPedProperties(id, name, color, blipColor);
        }

        internal static bool ShowChatInterface(bool show)
        {
            // Acts only when the requested state differs from the current one, and returns whether
            // the call was made. For example, show = true while chat is already focused returns
            // false.
            if ((!API.IsChatFocused && show) || (API.IsChatFocused && !show))
            {
                API.ShowChatInterface(show);
                return true;
            }
            return false;
        }
    }
}
