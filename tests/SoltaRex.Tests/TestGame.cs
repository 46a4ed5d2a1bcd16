// Test set-up: the tests run one at a time in the game folder (SoltaRex), as the mod does under the
// host, with one start class driven frame by frame as the host drives it, and sensors from a test file.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using GTA;
using LemonUI.Menus;
using SoltaRex.Properties;
using SoltaRex.UI;
using Xunit;
using Control = GTA.Control;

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
            while (!Directory.Exists(Path.Combine(dir, "SoltaRex")))
                dir = Path.GetDirectoryName(dir);
            Environment.CurrentDirectory = Path.Combine(dir, "SoltaRex");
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

        /// <summary>
        /// Runs frames at the host's pace until done or the time is up, with an action after each frame.
        /// </summary>
        public static void RunUntil(Func<bool> done, int milliseconds, Action everyFrame = null)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end)
            {
                Frames(1);
                everyFrame?.Invoke();
                Thread.Sleep(33);
            }
        }

        public static void Key(Keys key)
        {
            Script.RaiseKey(new KeyEventArgs(key), true);
            Script.RaiseKey(new KeyEventArgs(key), false);
        }

        /// <summary>
        /// Presses a control and runs the frames that handle it.
        /// </summary>
        public static void Press(Control control)
        {
            StandIn.PressControl(control);
            Frames(2);
        }

        /// <summary>
        /// Waits until a view or dialog just opened takes keys, 250 ms after it opens.
        /// </summary>
        public static void WaitForKeys() => Thread.Sleep(300);

        /// <summary>
        /// The main menu, the first one made.
        /// </summary>
        public static NativeMenu MainMenu => Menus.menuPool.OfType<NativeMenu>().First();

        /// <summary>
        /// Selects the item with the given title in the shown menu, with the controls.
        /// </summary>
        public static NativeItem Choose(NativeMenu menu, string title)
        {
            for (int i = 0; menu.SelectedItem.Title != Utils.Format(title) && i < menu.Items.Count; i++)
                Press(Control.FrontendDown);
            Assert.Equal(Utils.Format(title), menu.SelectedItem.Title);
            return menu.SelectedItem;
        }

        /// <summary>
        /// Shows the main menu, activating the mod through its first item when the sensors are off, and
        /// accepts the given item if any.
        /// </summary>
        public static void OpenMainMenu(string item = null)
        {
            Assert.NotNull(Script);
            Menus.CloseMenus();
            Key(Keys.F5);
            Frames(2);
            Assert.True(MainMenu.Visible);
            if (!DataTransceiver.IsDTOK)
            {
                Choose(MainMenu, Strings.ActivateModMenuItem);
                Press(Control.FrontendAccept);
            }
            if (item != null)
            {
                Choose(MainMenu, item);
                Press(Control.FrontendAccept);
            }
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
