// Stand-in for the RageCoop client scripting API: it talks to the relay server (../Server) over TCP, and raises
// what it receives on the game thread, in ProcessFrame, which the client's script calls on every tick.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using GTA;
using GTA.Math;
using RageCoop.Core;
using RageCoop.Core.Scripting;

namespace RageCoop.Client.Scripting
{
    /// <summary>
    /// The multiplayer client: connection, players, peds' network ids, chat and custom events.
    /// </summary>
    public static class API
    {
        private const int PositionInterval = 200; // ms
        // What the receiving threads got: a frame, or the end of their connection (Frame null) with its reason.
        private static readonly ConcurrentQueue<(TcpClient Client, byte[] Frame, string Reason)> received = new ConcurrentQueue<(TcpClient, byte[], string)>();
        private static readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        private static readonly Dictionary<int, Ped> peds = new Dictionary<int, Ped>();
        private static readonly Dictionary<int, Action<CustomEventReceivedArgs>> handlers = new Dictionary<int, Action<CustomEventReceivedArgs>>();
        private static TcpClient client;
        private static int lastPositionSent;
        private static int pedCount;

        /// <summary>
        /// Players on the server, the local one included.
        /// </summary>
        public static int PlayerCount => players.Count;
        public static bool IsOnServer { get; private set; }
        public static bool IsChatFocused { get; private set; }
        /// <summary>
        /// The id the server gave this client; 0 when not connected.
        /// </summary>
        public static int LocalPlayerID { get; private set; }

        /// <summary>
        /// The player with that id, or null.
        /// </summary>
        public static Player GetPlayer(int id) => players.TryGetValue(id, out Player player) ? player : null;

        public static Player[] GetPlayerArray() => players.Values.ToArray();

        /// <summary>
        /// A player's id for a player's ped; otherwise the ped gets an id of its own, above any player id.
        /// </summary>
        public static int GetPedNetworkId(Ped ped)
        {
            Player player = players.Values.FirstOrDefault(p => p.Character?.MainPed == ped);
            if (player != null)
            {
                return player.ID;
            }
            int id = peds.FirstOrDefault(p => p.Value == ped).Key;
            if (id == 0)
            {
                id = (LocalPlayerID << 16) | ++pedCount;
                peds[id] = ped;
            }
            return id;
        }

        /// <summary>
        /// The ped of a player or of a ped id given by GetPedNetworkId, or null.
        /// </summary>
        public static Ped GetPedByNetworkId(int id) => GetPlayer(id)?.Character?.MainPed ?? (peds.TryGetValue(id, out Ped ped) ? ped : null);

        /// <summary>
        /// Gives the ped a blip with that name and colour; the name tag colour has no stand-in.
        /// </summary>
        public static void SetPedProperties(int id, string name, Color color, BlipColor blipColor)
        {
            Ped ped = GetPedByNetworkId(id);
            if (ped != null)
            {
                Blip blip = ped.AddBlip();
                blip.Name = name;
                blip.Color = blipColor;
            }
        }

        /// <summary>
        /// Prints "[players] name, name" to standard output.
        /// </summary>
        public static void ShowPlayerList() => Console.WriteLine("[players] " + string.Join(", ", players.Values.Select(p => p.Username)));

        /// <summary>
        /// Opens or closes the chat; prints "[chat] open" or "[chat] closed".
        /// </summary>
        public static void ShowChatInterface(bool toggle)
        {
            IsChatFocused = toggle;
            Console.WriteLine(toggle ? "[chat] open" : "[chat] closed");
        }

        /// <summary>
        /// Connects to "host:port" in the background, as Settings.Username. OnLocalPlayerConnected follows, then
        /// OnPlayerConnected for each player already there; or OnLocalPlayerDisconnected with the reason when it fails.
        /// </summary>
        public static void Connect(string address)
        {
            int colon = address.LastIndexOf(':');
            string host = address.Substring(0, colon);
            int port = int.Parse(address.Substring(colon + 1), CultureInfo.InvariantCulture);
            string username = Settings.Username ?? "";
            client?.Close();
            TcpClient tcp = new TcpClient();
            client = tcp;
            new Thread(() => Receive(tcp, host, port, username)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the connection; OnLocalPlayerDisconnected follows in the next frame.
        /// </summary>
        public static void Disconnect()
        {
            if (client != null)
            {
                received.Enqueue((client, null, "Disconnected"));
                client.Close();
            }
        }

        /// <summary>
        /// Adds a handler for the custom events with that hash.
        /// </summary>
        public static void RegisterCustomEventHandler(int hash, Action<CustomEventReceivedArgs> handler)
        {
            handlers[hash] = handlers.TryGetValue(hash, out Action<CustomEventReceivedArgs> others) ? others + handler : handler;
        }

        /// <summary>
        /// Sends a custom event to every client, this one included; nothing is sent while not connected. The
        /// arguments may be bool, sbyte, byte, short, ushort, int, uint, long, float, double, string and arrays of these.
        /// </summary>
        public static void SendCustomEvent(int hash, params object[] args)
        {
            Send(Wire.Frame(FrameKind.CustomEvent, w =>
            {
                w.Write(hash);
                Wire.WriteArgs(w, args);
            }));
        }

        /// <summary>
        /// One game frame: raises Events.OnTick, then delivers what was received since the last frame, and sends
        /// the player's position every PositionInterval.
        /// </summary>
        public static void ProcessFrame()
        {
            Events.Tick();
            while (received.TryDequeue(out var item))
            {
                if (item.Client == client)
                {
                    Deliver(item.Frame, item.Reason);
                }
            }
            if (IsOnServer && Environment.TickCount - lastPositionSent >= PositionInterval)
            {
                lastPositionSent = Environment.TickCount;
                Vector3 position = Game.Player.Character.Position;
                GetPlayer(LocalPlayerID).Position = position;
                Send(Wire.Frame(FrameKind.Position, w => Write(w, position)));
            }
        }

        private static void Receive(TcpClient tcp, string host, int port, string username)
        {
            string reason;
            try
            {
                tcp.Connect(host, port);
                BinaryReader reader = new BinaryReader(tcp.GetStream());
                Send(tcp, Wire.Frame(FrameKind.Hello, w => w.Write(username)));
                while (true)
                {
                    received.Enqueue((tcp, Wire.ReadFrame(reader), null));
                }
            }
            catch (EndOfStreamException)
            {
                reason = "The server closed the connection";
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            received.Enqueue((tcp, null, reason));
        }

        private static void Deliver(byte[] frame, string reason)
        {
            if (frame == null)
            {
                client = null;
                IsOnServer = false;
                foreach (Player player in players.Values.Where(p => p.ID != LocalPlayerID))
                {
                    player.Character?.MainPed.Delete();
                }
                players.Clear();
                LocalPlayerID = 0;
                Events.LocalPlayer(false, reason);
                return;
            }
            BinaryReader r = new BinaryReader(new MemoryStream(frame));
            switch ((FrameKind)r.ReadByte())
            {
                case FrameKind.Welcome:
                    LocalPlayerID = r.ReadInt32();
                    for (int count = r.ReadInt32(); count > 0; count--)
                    {
                        Player player = new Player { ID = r.ReadInt32(), Username = r.ReadString() };
                        Vector3 position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        players[player.ID] = player;
                        if (player.ID == LocalPlayerID)
                        {
                            player.Character = new PlayerCharacter { MainPed = Game.Player.Character };
                            player.Position = Game.Player.Character.Position;
                        }
                        else
                        {
                            player.Move(position);
                        }
                    }
                    IsOnServer = true;
                    Events.LocalPlayer(true, null);
                    foreach (Player other in players.Values.Where(p => p.ID != LocalPlayerID).ToArray())
                    {
                        Events.RemotePlayer(true, other);
                    }
                    break;
                case FrameKind.Join:
                    Player joined = new Player { ID = r.ReadInt32(), Username = r.ReadString() };
                    players[joined.ID] = joined;
                    Events.RemotePlayer(true, joined);
                    break;
                case FrameKind.Leave:
                    Player left = GetPlayer(r.ReadInt32());
                    players.Remove(left.ID);
                    left.Character?.MainPed.Delete();
                    Events.RemotePlayer(false, left);
                    break;
                case FrameKind.Position:
                    GetPlayer(r.ReadInt32())?.Move(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    break;
                case FrameKind.CustomEvent:
                    CustomEventReceivedArgs args = new CustomEventReceivedArgs { Hash = r.ReadInt32(), Args = Wire.ReadArgs(r) };
                    if (handlers.TryGetValue(args.Hash, out Action<CustomEventReceivedArgs> handler))
                    {
                        handler(args);
                    }
                    break;
            }
        }

        private static void Write(BinaryWriter w, Vector3 position)
        {
            w.Write(position.X);
            w.Write(position.Y);
            w.Write(position.Z);
        }

        private static void Send(byte[] frame)
        {
            if (client != null)
            {
                Send(client, frame);
            }
        }

        /// <summary>
        /// A failed write is left to the receiving thread, which reports the end of the connection.
        /// </summary>
        private static void Send(TcpClient tcp, byte[] frame)
        {
            try
            {
                lock (tcp)
                {
                    tcp.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Client settings; Save writes them to DataDirectory.
        /// </summary>
        public static class Settings
        {
            public static bool Interactive { get; set; }
            public static bool DisableTraffic { get; set; }
            public static bool FlipMenu { get; set; }
            public static bool ShowPlayerNameTag { get; set; }
            public static bool SyncOnlyRelevant { get; set; }
            public static bool DisableAlternatePause { get; set; }
            public static int WorldPedSoftLimit { get; set; }
            public static int WorldVehicleSoftLimit { get; set; }
            public static float SyncRadius { get; set; }
            /// <summary>
            /// The name the next Connect announces.
            /// </summary>
            public static string Username { get; set; }
            public static string DataDirectory { get; set; } = "";

            /// <summary>
            /// Writes "Name=value" lines to DataDirectory/RageCoop.Client.Settings.ini.
            /// </summary>
            public static void Save()
            {
                File.WriteAllLines(Path.Combine(DataDirectory, "RageCoop.Client.Settings.ini"), typeof(Settings).GetProperties().Select(p => p.Name + "=" + Convert.ToString(p.GetValue(null), CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The client's events, all raised on the game thread.
        /// </summary>
        public static class Events
        {
            public static event EventHandler<Player> OnPlayerConnected;
            public static event EventHandler<Player> OnPlayerDisconnected;
            public static event EventHandler OnLocalPlayerConnected;
            /// <summary>
            /// Raised when the connection ends or fails, with the reason.
            /// </summary>
            public static event EventHandler<string> OnLocalPlayerDisconnected;
            /// <summary>
            /// Raised first in every frame.
            /// </summary>
            public static event Action OnTick;

            internal static void Tick() => OnTick?.Invoke();

            internal static void RemotePlayer(bool joined, Player player) => (joined ? OnPlayerConnected : OnPlayerDisconnected)?.Invoke(null, player);

            internal static void LocalPlayer(bool connected, string reason)
            {
                if (connected)
                {
                    OnLocalPlayerConnected?.Invoke(null, EventArgs.Empty);
                }
                else
                {
                    OnLocalPlayerDisconnected?.Invoke(null, reason);
                }
            }
        }
    }
}
