// BotGang: the bots riding the current course, the local ones made from Config.BotDefinition and
// the mirrors of the bots that other clients announce.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTBikeNetworkMessages;
using static SoltaRex.Network.Bot;

namespace SoltaRex.Network
{
    using SoltaRex.Courses;

    internal static class BotGang
    {
        private const float BOT_SPACING = 3.0f; // m between bots at the start
        private static readonly Random random = new Random();
        private static readonly List<Bot> bots = new List<Bot>();
        private static readonly Dictionary<int, RemoteBot> remoteBots = new Dictionary<int, RemoteBot>();
        private static int courseRiders;

        /// <summary>
        /// A bot of another client: its ranking entry, its last control message, and the last
        /// sync its mirror took.
        /// </summary>
        private class RemoteBot
        {
            public RemoteCyclist Cyclist;
            public BotControlMessage Control;
            public UserMetricsMessage Sync;
        }

        /// <summary>
        /// Makes the local bots of Config.BotDefinition in a row behind the player, on the course,
        /// which must be initialized. A random entry becomes one of the concrete types. While
        /// connected a bot takes its ped's network id and is announced; offline it takes a
        /// Bot.StaticId.
        /// </summary>
        internal static void CreateBots(Course course)
        {
            Ped player = Game.Player.Character;
            BotType[] types = ParseBotConfig(Config.BotDefinition) ?? new BotType[0];
            for (int i = 0; i < types.Length; i++)
            {
                BotType type = types[i] == BotType.BOT_RANDOM ? (BotType)random.Next((int)BotType.BOT_COMPANION, (int)BotType.BOT_TYPE_COUNT) : types[i];
                Vector3 position = player.Position - player.ForwardVector * BOT_SPACING * (i + 1);
                Bot bot = new Bot(StaticId--, Config.SelectedBike, RANDOM_PED_MODEL_HASH, position, player.Heading, random.Next(55, 90), course, type);
                if (Multiplayer.IsConnected)
                {
                    bot.Id = Multiplayer.GetPedNetworkId(bot.Ped);
                    bot.IsNetworkSync = true;
                    Multiplayer.SendBotControlMessage(bot, false);
                }
                bots.Add(bot);
                RemotePlayers.UpdateBotCyclist(bot);
                Log.Information($"Bot {bot.Id} {bot.Name} ({type}) joins course {course.Name}");
            }
        }

        /// <summary>
        /// One frame: when riders come onto the course the synced local bots are announced again,
        /// for those who came after them; a new sync of another client's bot moves its mirror, made
        /// at the first sync where its position is known; every bot rides; the bots that left are
        /// removed.
        /// </summary>
        internal static void Update(float userWpKg, byte userCadence, Ped player)
        {
            int riders = Multiplayer.CurrentCourse == null ? 0 : RemotePlayers.PlayerCount(Multiplayer.CurrentCourse.Id);
            if (riders > courseRiders)
            {
                foreach (Bot bot in bots.Where(b => b.IsLocal && b.IsNetworkSync))
                {
                    Multiplayer.SendBotControlMessage(bot, false);
                }
            }
            courseRiders = riders;
            foreach (KeyValuePair<int, RemoteBot> remote in remoteBots)
            {
                if (remote.Value.Cyclist.Metrics is BotSyncMessage sync && sync != remote.Value.Sync && Multiplayer.CurrentCourse != null)
                {
                    remote.Value.Sync = sync;
                    Bot mirror = bots.Find(b => b.Id == remote.Key);
                    if (mirror == null)
                    {
                        mirror = new Bot(remote.Key, Config.SelectedBike, RANDOM_PED_MODEL_HASH, new Vector3(sync.PositionX, sync.PositionY, 0), 0, sync.Weight / 10f, Multiplayer.CurrentCourse, (BotType)remote.Value.Control.Type, false, sync.FTP);
                        mirror.ChangeName(remote.Value.Control.Name);
                        bots.Add(mirror);
                    }
                    mirror.SetParametersFromMessage(sync);
                }
            }
            foreach (Bot bot in bots)
            {
                bot.Update(userWpKg, userCadence, player);
            }
            RemoveLeftBots();
        }

        /// <summary>
        /// Follows a bot that another client announced; a known bot takes the new name.
        /// </summary>
        internal static void UpdateOrCreateRemoteBot(BotControlMessage bcm, RemoteCyclist remoteCyclist)
        {
            if (remoteBots.TryGetValue(bcm.Id, out RemoteBot known))
            {
                known.Control = bcm;
                bots.Find(b => b.Id == bcm.Id)?.ChangeName(bcm.Name);
            }
            else
            {
                remoteBots.Add(bcm.Id, new RemoteBot { Cyclist = remoteCyclist, Control = bcm });
            }
        }

        /// <summary>
        /// Deletes the bot. A local bot also leaves the ranking, and its retirement is sent when it
        /// is synced; a mirror's ranking entry belongs to Multiplayer.
        /// </summary>
        internal static void RemoveBot(int id)
        {
            remoteBots.Remove(id);
            Bot bot = bots.Find(b => b.Id == id);
            if (bot != null)
            {
                if (bot.IsLocal)
                {
                    if (bot.IsNetworkSync) Multiplayer.SendBotControlMessage(bot, true);
                    RemotePlayers.RemoveCyclist(id);
                }
                bot.Delete();
                bots.Remove(bot);
                Log.Information($"Bot {id} {bot.Name} left the course");
            }
        }

        /// <summary>
        /// Removes the retired local bots and the other clients' bots that are no longer among
        /// their course's riders.
        /// </summary>
        internal static void RemoveLeftBots()
        {
            foreach (int id in bots.Where(b => b.IsLocal && b.Retired).Select(b => b.Id).ToList())
            {
                RemoveBot(id);
            }
            foreach (int id in remoteBots.Where(r => !RemotePlayers.IsPlayerInCourse(r.Key, r.Value.Control.CourseId)).Select(r => r.Key).ToList())
            {
                RemoveBot(id);
            }
        }

        /// <summary>
        /// Removes every bot when the course ends.
        /// </summary>
        internal static void RemoveAllBots()
        {
            foreach (int id in bots.Select(b => b.Id).Concat(remoteBots.Keys).ToList())
            {
                RemoveBot(id);
            }
        }

        /// <summary>
        /// The bots this client rides, as a list of its own.
        /// </summary>
        internal static IEnumerable<Bot> GetLocalBots()
        {
            return bots.Where(b => b.IsLocal).ToList();
        }
    }
}
