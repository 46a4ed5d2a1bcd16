// Test set-up: the tests run one at a time in the game folder (002_SoltaRex), as the mod does under the
// host, with one start class driven frame by frame as the host drives it, and sensors from a test file.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using GTA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SoltaRex.Tests
{
    internal static class TestGame
    {
        public static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "soltarex-test-devices-" + Guid.NewGuid().ToString("N") + ".txt");
        private static SoltaRexScript script;

        [ModuleInitializer]
        internal static void Init()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_SoltaRex")))
                dir = Path.GetDirectoryName(dir);
            Environment.CurrentDirectory = Path.Combine(dir, "002_SoltaRex");
            File.WriteAllText(DeviceFile, "");
            BluetoothRadio.BleAdapter.DeviceFile = DeviceFile;
        }

        /// <summary>
        /// The start class, made once as the host makes it.
        /// </summary>
        public static SoltaRexScript Script => script ?? (script = new SoltaRexScript());

        /// <summary>
        /// Runs frames of 33 ms as the host does.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                StandIn.BeginFrame(0.033f);
                Script.RaiseTick();
                StandIn.EndFrame();
            }
        }

        public static void Key(Keys key)
        {
            Script.RaiseKey(new KeyEventArgs(key), true);
            Script.RaiseKey(new KeyEventArgs(key), false);
        }

        /// <summary>
        /// Writes the simulated sensors and waits until the receiver has them all.
        /// </summary>
        public static void Sensors(string lines, int count)
        {
            File.WriteAllText(DeviceFile, lines);
            for (int i = 0; i < 100 && DataTransceiver.GetDevices().FindAll(d => d.Present).Count != count; i++)
                Thread.Sleep(100);
            Thread.Sleep(600);
        }
    }
}
