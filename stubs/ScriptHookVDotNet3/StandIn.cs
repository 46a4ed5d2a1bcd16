// Stand-in control panel for the ScriptHookVDotNet v3 API: the script host and the tests drive the plain
// world, controls, user input and frame draw lists through this class.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GTA.Math;

namespace GTA
{
    /// <summary>Drives the stand-in game: frames, controls, user input and ground grade. Thread-safe.</summary>
    public static class StandIn
    {
        internal static readonly object Sync = new object();
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly Model RandomPed = new Model("a_m_y_roadcyclist_01");
        internal static int NextHandle;
        internal static Player Player;
        internal static double GameTime;
        internal static float LastFrameTime;
        internal static bool HudHidden;
        internal static Vector3? Waypoint;
        internal static int CamViewMode;
        private static readonly Queue<string> inputs = new Queue<string>();
        private static HashSet<Control> pending = new HashSet<Control>(), pressed = new HashSet<Control>(), released = new HashSet<Control>();
        private static List<string> frame = new List<string>(), last = new List<string>();

        static StandIn()
        {
            Reset();
        }

        /// <summary>Ground slope along +Y, in percent: ground height is Grade / 100 * y.</summary>
        public static float Grade { get; set; }

        /// <summary>Mouse cursor position on the screen, 0 to 1 on each axis.</summary>
        public static PointF Cursor { get; set; }

        /// <summary>What the last finished frame drew, one line per element.</summary>
        public static IReadOnlyList<string> LastFrame
        {
            get
            {
                lock (Sync)
                    return last.ToArray();
            }
        }

        /// <summary>Starts a frame: advances the world by dt seconds and the control states, and opens a new draw list.</summary>
        public static void BeginFrame(float dt)
        {
            lock (Sync)
            {
                GameTime += dt * 1000.0;
                LastFrameTime = dt;
                HudHidden = false;
                released = pressed;
                pressed = pending;
                pending = new HashSet<Control>();
                foreach (Vehicle vehicle in Entities.OfType<Vehicle>().ToList())
                    vehicle.Step(dt);
                frame = new List<string>();
            }
        }

        /// <summary>Ends a frame; its draw list becomes LastFrame.</summary>
        public static void EndFrame()
        {
            lock (Sync)
                last = frame;
        }

        /// <summary>The control reads as pressed and just pressed in the next frame, and just released in the frame after.</summary>
        public static void PressControl(Control control)
        {
            lock (Sync)
                pending.Add(control);
        }

        /// <summary>Queues the answer to the next Game.GetUserInput.</summary>
        public static void QueueUserInput(string text)
        {
            lock (Sync)
                inputs.Enqueue(text);
        }

        /// <summary>A fresh world with the player on foot at the origin, flat ground, and cleared queues.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Entities.Clear();
                inputs.Clear();
                pending.Clear();
                pressed.Clear();
                released.Clear();
                frame = new List<string>();
                last = new List<string>();
                NextHandle = 0;
                GameTime = 0;
                LastFrameTime = 0;
                HudHidden = false;
                Waypoint = null;
                CamViewMode = 1;
                Grade = 0;
                Cursor = new PointF(0.5f, 0.5f);
                GameplayCamera.RelativeHeading = 0;
                Player = new Player(new Ped(new Model("player_zero"), Vector3.Zero, 0));
            }
        }

        internal static float Ground(float y) => Grade / 100f * y;

        internal static Entity Find(int handle)
        {
            lock (Sync)
                return Entities.FirstOrDefault(e => e.Handle == handle);
        }

        internal static bool IsPressed(Control control)
        {
            lock (Sync)
                return pressed.Contains(control);
        }

        internal static bool IsReleased(Control control)
        {
            lock (Sync)
                return released.Contains(control);
        }

        internal static string NextInput(string defaultText)
        {
            lock (Sync)
                return inputs.Count > 0 ? inputs.Dequeue() : defaultText;
        }

        internal static void Draw(string line)
        {
            lock (Sync)
                frame.Add(line);
        }

        internal static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        internal static string C(Color color) => "#" + color.ToArgb().ToString("X8");
    }
}
