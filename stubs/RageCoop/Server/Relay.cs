// Stand-in for the RageCoop multiplayer server: a relay on 127.0.0.1 that numbers its clients, tells them who joins
// and leaves, relays player positions and forwards every custom event to all clients, the sender included. It stands
// in for the game's server too: a line "stats NAME MONEY RANK" on its standard input sends that player a
// PlayerStatsMessage.
// Usage: mono RageCoop.Server.exe [port], default 4499.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GTBikeNetworkMessages;
using RageCoop.Core;

namespace RageCoop.Server
{
    static class Relay
    {
        private class Client
        {
            public int Id;
            public string Name;
            public float X, Y, Z;
            public TcpClient Tcp;
        }

        // Every change and every write happens under this lock.
        private static readonly Dictionary<int, Client> clients = new Dictionary<int, Client>();
        private static int lastId;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4499;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"[coop] relay listening on 127.0.0.1:{port}");
            new Thread(ReadCommands) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads "stats NAME MONEY RANK" lines from standard input and sends the player of that name a
        /// PlayerStatsMessage with its id, as the game's server does.
        /// </summary>
        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                if (words.Length != 4 || words[0] != "stats" || !int.TryParse(words[2], out int money) || !ushort.TryParse(words[3], out ushort rank))
                {
                    Console.WriteLine("[coop] usage: stats NAME MONEY RANK");
                    continue;
                }
                lock (clients)
                {
                    Client player = clients.Values.FirstOrDefault(c => c.Name == words[1]);
                    if (player == null)
                    {
                        Console.WriteLine($"[coop] no player {words[1]}");
                        continue;
                    }
                    PlayerStatsMessage m = new PlayerStatsMessage { Id = player.Id, Money = money, Rank = rank };
                    Send(new[] { player }, Wire.Frame(FrameKind.CustomEvent, w =>
                    {
                        w.Write(m.GetMessageHash());
                        Wire.WriteArgs(w, m.ToCustomEventArgs());
                    }));
                    Console.WriteLine($"[coop] stats sent to {player.Name} (id {player.Id}): money {money}, rank {rank}");
                }
            }
        }

        /// <summary>
        /// Reads one client's frames until its connection ends: Hello joins it, then Position and CustomEvent are
        /// relayed. Anything else, or anything before Hello, is ignored.
        /// </summary>
        private static void Serve(TcpClient tcp)
        {
            Client me = null;
            try
            {
                BinaryReader reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    byte[] frame = Wire.ReadFrame(reader);
                    BinaryReader r = new BinaryReader(new MemoryStream(frame));
                    FrameKind kind = (FrameKind)r.ReadByte();
                    lock (clients)
                    {
                        if (me == null && kind == FrameKind.Hello)
                        {
                            me = new Client { Id = ++lastId, Name = r.ReadString(), Tcp = tcp };
                            clients[me.Id] = me;
                            Send(new[] { me }, Wire.Frame(FrameKind.Welcome, w =>
                            {
                                w.Write(me.Id);
                                w.Write(clients.Count);
                                foreach (Client c in clients.Values)
                                {
                                    w.Write(c.Id);
                                    w.Write(c.Name);
                                    w.Write(c.X);
                                    w.Write(c.Y);
                                    w.Write(c.Z);
                                }
                            }));
                            Send(clients.Values.Where(c => c != me), Wire.Frame(FrameKind.Join, w =>
                            {
                                w.Write(me.Id);
                                w.Write(me.Name);
                            }));
                            Console.WriteLine($"[coop] {me.Name} joined (id {me.Id})");
                        }
                        else if (me != null && kind == FrameKind.Position)
                        {
                            me.X = r.ReadSingle();
                            me.Y = r.ReadSingle();
                            me.Z = r.ReadSingle();
                            Send(clients.Values.Where(c => c != me), Wire.Frame(FrameKind.Position, w =>
                            {
                                w.Write(me.Id);
                                w.Write(me.X);
                                w.Write(me.Y);
                                w.Write(me.Z);
                            }));
                        }
                        else if (me != null && kind == FrameKind.CustomEvent)
                        {
                            Send(clients.Values, Wire.Frame(kind, w => w.Write(frame, 1, frame.Length - 1)));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The connection ended, or sent what is no frame.
            }
            tcp.Close();
            if (me != null)
            {
                lock (clients)
                {
                    clients.Remove(me.Id);
                    Send(clients.Values, Wire.Frame(FrameKind.Leave, w => w.Write(me.Id)));
                    Console.WriteLine($"[coop] {me.Name} left (id {me.Id})");
                }
            }
        }

        /// <summary>
        /// A failed write is left to that client's own thread, which sees its connection end.
        /// </summary>
        private static void Send(IEnumerable<Client> targets, byte[] frame)
        {
            foreach (Client c in targets.ToList())
            {
                try
                {
                    c.Tcp.GetStream().Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                }
            }
        }
    }
}
