// Tests of the settings jobs through the menu, driven with the frontend controls and the user's typed
// answers as under the host, and of the menu and dialog keys that reach them.
using System.Linq;
using Keys = System.Windows.Forms.Keys;
using GTA;
using LemonUI.Menus;
using SoltaRex.Properties;
using SoltaRex.UI;
using Xunit;

namespace SoltaRex.Tests
{
    /// <summary>
    /// These tests change static Config values and the shared menu pool, which later tests see.
    /// Values that other classes rely on are set back, as at the end of the gears test.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Opens a submenu of the main menu, the mod being active so that its items are enabled.
        /// </summary>
        private static NativeMenu Open(string submenu)
        {
            TestGame.OpenMainMenu(submenu);
            // The submenu is found by its title, which is the item's string passed through
            // Utils.Format. First throws if no such menu was created.
            return Menus.menuPool.OfType<NativeMenu>().First(m => m.Title == Utils.Format(submenu));
        }

        [Fact]
        public void FtpIsTakenBetween50And500Watts()
        {
            NativeMenu user = Open(Strings.UserSettingsMenuItem);
            NativeItem ftp = TestGame.Choose(user, Strings.UserFTPMenuItem);
            // The queued text answers the input prompt that the next accept opens, one answer per
            // press.
            StandIn.QueueUserInput("250");
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(250, Config.UserFTP);
            Assert.Equal("250 W", ftp.AltTitle);

            // 600 is above the 500 W limit, so both the stored FTP and the shown value stay at
            // 250.
            StandIn.QueueUserInput("600");
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(250, Config.UserFTP);
        }

        [Fact]
        public void WeightOutside40To150KgIsIgnored()
        {
            NativeMenu user = Open(Strings.UserSettingsMenuItem);
            NativeItem weight = TestGame.Choose(user, Strings.UserWeightMenuItem);
            StandIn.QueueUserInput("80");
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(80, Config.UserWeight);
            Assert.Equal("80 Kg", weight.AltTitle);

            // 20 is below 40 kg, so neither Config nor the item's AltTitle changes from 80.
            StandIn.QueueUserInput("20");
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(80, Config.UserWeight);
            Assert.Equal("80 Kg", weight.AltTitle);
        }

        [Fact]
        public void CharacterAndBikeAreStoredAndRidden()
        {
            NativeMenu user = Open(Strings.UserSettingsMenuItem);
            TestGame.Choose(user, Strings.BikeSelectMenuItem);
            string bike = Config.SelectedBikeName;
            TestGame.Press(Control.FrontendRight);
            Assert.NotEqual(bike, Config.SelectedBikeName);
            // The new bike is ridden at once: the player's current vehicle must already have its
            // model.
            Assert.Equal(Config.SelectedBike.Model, Game.Player.Character.CurrentVehicle.Model);

            TestGame.Choose(user, Strings.CharacterSelectMenuItem);
            string ped = Config.SelectedPedName;
            TestGame.Press(Control.FrontendRight);
            Assert.NotEqual(ped, Config.SelectedPedName);
            // SelectedPed is wrapped in a Model so that it compares with the character's Model.
            Assert.Equal(new Model(Config.SelectedPed), Game.Player.Character.Model);
        }

        [Fact]
        public void TrainerDifficultyGearsAndRoadFeelAreStored()
        {
            NativeMenu devices = Open(Strings.DeviceSettingsMenuItem);
            TestGame.Choose(devices, Strings.TrainerDifficultyMenuItem);
            byte difficulty = Config.TrainerDifficulty;
            TestGame.Press(Control.FrontendLeft);
            Assert.NotEqual(difficulty, Config.TrainerDifficulty);
            // Every difficulty must be one of these six values.
            Assert.Contains(Config.TrainerDifficulty, new byte[] { 0, 25, 50, 75, 100, 255 });

            TestGame.Choose(devices, Strings.VirtualGearsMenuItem);
            // Stepping right until Auto gives the next press a known starting point. The loop only
            // ends once Auto is reached.
            while (Config.VirtualGears.CurrentGearingType != VirtualGearBox.GearingType.Auto)
                TestGame.Press(Control.FrontendRight);
            TestGame.Press(Control.FrontendRight);
            // Native gearing needs a trainer that has it: without one the gears fall back to None.
            Assert.Equal(VirtualGearBox.GearingType.None, Config.VirtualGears.CurrentGearingType);
            // The ini's VirtualGears value begins with the gearing type, here "None,".
            Assert.StartsWith("None,", GTA.ScriptSettings.Load(Config.UserSettingsPath + "SoltaRexConfig.ini").GetValue("devices", "VirtualGears", ""));

            bool roadFeel = Config.ActivateRoadFeel;
            TestGame.Choose(devices, Strings.RoadFeelMenuItem);
            // Accept on the road feel item flips the stored flag.
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(!roadFeel, Config.ActivateRoadFeel);
            // Difficulty is static and outlives the test, so it is set back to the 100 that the
            // sensor and workout tests also use.
            Config.TrainerDifficulty = 100;
        }

        [Fact]
        public void TheMenuKeysOfAControllerMoveTheMenu()
        {
            NativeMenu user = Open(Strings.UserSettingsMenuItem);
            int selected = user.SelectedIndex;
            KeyInputManager.OnKeyPadKeyDown(null, System.Guid.Empty, new Ble.Devices.Services.GamePadKeyMap.GamePadKey("ZP_DownArrow", 1), false);
            KeyInputManager.OnKeyPadKeyUp(null, System.Guid.Empty, new Ble.Devices.Services.GamePadKeyMap.GamePadKey("ZP_DownArrow", 1), 100);
            TestGame.Frames(2);
            // One keypad down arrow, pressed and then released, moves the selection by one and
            // wraps at the end. For example, with 5 items index 4 goes to (4+1)%5 = 0.
            Assert.Equal((selected + 1) % user.Items.Count, user.SelectedIndex);

            // Escape must close the open submenu.
            TestGame.Key(Keys.Escape);
            TestGame.Frames(2);
            Assert.False(user.Visible);
        }
    }
}
