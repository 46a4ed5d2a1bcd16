// Tests of riding with sensors: readings from the simulated sensors' bytes to the sensor hub, the
// trainer's load (grade, ERG from the gears), the device choice kept in the ini, and key bindings.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Ble.Devices.Services;
using SoltaRex.Devices;
using Xunit;

namespace SoltaRex.Tests
{
    /// <summary>
    /// The console is captured because each value sent to a device is printed as "K1 &lt;- …".
    /// Dispose stops the transceiver, clears the simulated sensors and restores the console.
    /// </summary>
    public class SensorTests : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public SensorTests()
        {
            // Output is redirected before the transceiver starts, so nothing it prints is missed.
            Console.SetOut(output);
            Assert.NotNull(TestGame.Script);
            DataTransceiver.Start();
            // Other test classes change difficulty and gearing, so each test starts from
            // difficulty 100 with no gears.
            Config.TrainerDifficulty = 100;
            Config.VirtualGears.CurrentGearingType = VirtualGearBox.GearingType.None;
        }

        public void Dispose()
        {
            Config.VirtualGears.CurrentGearingType = VirtualGearBox.GearingType.None;
            DataTransceiver.Stop();
            TestGame.Sensors("", 0);
            Console.SetOut(console);
        }

        private static void Ride(float slope)
        {
            // Each call is one update. Only the slope changes between calls, and every other
            // argument is fixed.
            DataTransceiver.Update(0.033f, slope, 0.004f, 0, 1, 0, RoadFeel.smooth);
        }

        [Fact]
        public void ReadingsComeFromTheSensors()
        {
            TestGame.Sensors("T1, trainer, power=200, cadence=90, speed=8\nH1, hr, bpm=140\n", 2);
            Ride(0);
            Assert.Equal(200, DataTransceiver.Power_w);
            Assert.Equal(90, DataTransceiver.Cadence_rpm);
            Assert.Equal(140, DataTransceiver.HeartRate);
            // With no steering device in the list, the expected steering angle is 32767.
            Assert.Equal(32767, DataTransceiver.SteeringAngle);
        }

        [Fact]
        public void ATrainerWithoutSpeedRidesAtTheSpeedOfItsPower()
        {
            TestGame.Sensors("T1, trainer, power=250\n", 1);
            // The predicate is never true, so the run lasts its full 1000 ms with Ride passed in
            // as well. Speed then has to come from power alone.
            TestGame.RunUntil(() => false, 1000, () => Ride(0));
            Assert.True(DataTransceiver.Speed_ms > 1);
        }

        [Fact]
        public void ASpeedSensorAloneGivesPowerFromThePowerCurve()
        {
            TestGame.Sensors("S1, csc, speed=8.33\n", 1);
            Ride(0);
            // 8.33 m/s lies between 8.2 and 8.5, so the power must lie between the curve's values
            // at those two speeds.
            Assert.InRange(DataTransceiver.Power_w, DataTransceiver.PowerFromCurve(8.2f), DataTransceiver.PowerFromCurve(8.5f));
            // The list has no cadence, and the cadence is expected to be 255.
            Assert.Equal(255, DataTransceiver.Cadence_rpm);
        }

        [Fact]
        public void TheTrainerGetsTheScaledGradeThenTheGearsTargetInErg()
        {
            TestGame.Sensors("K1, kickr, power=200, cadence=90, speed=8\n", 1);
            Ride(6);
            // With difficulty 100, a slope of 6 reaches K1 as a grade of 3.0 %, and ERG stays off.
            Assert.Contains("K1 <- grade 3.0 %", output.ToString());
            Assert.Equal(DataTransceiver.ERGStatus.Off, DataTransceiver.ERGMode);

            Config.VirtualGears.CurrentGearingType = VirtualGearBox.GearingType.Manual;
            // With manual gears, thirty updates are ridden before ERG is expected to be engaged
            // with the gearbox's target sent.
            for (int i = 0; i < 30; i++)
                Ride(6);
            Assert.Equal(DataTransceiver.ERGStatus.Engaged, DataTransceiver.ERGMode);
            Assert.Contains($"K1 <- target power {DataTransceiver.VirtualGearBox.TargetPower} W", output.ToString());

            DataTransceiver.ToggleERG();
            Assert.Equal(DataTransceiver.ERGStatus.Disengaged, DataTransceiver.ERGMode);
            // The second toggle leaves ERG as it was before the first one.
            DataTransceiver.ToggleERG();
        }

        [Fact]
        public void NumPad9ShiftsUpAGear()
        {
            Config.VirtualGears.CurrentGearingType = VirtualGearBox.GearingType.Manual;
            byte gear = DataTransceiver.VirtualGearBox.GearIndex;
            TestGame.Key(Keys.NumPad9);
            TestGame.Frames(1);
            // One frame after NumPad9 the gear index is one higher. The byte is widened to int for
            // the comparison.
            Assert.Equal(gear + 1, DataTransceiver.VirtualGearBox.GearIndex);
        }

        [Fact]
        public void ABrakeHeldLongLetsGoOnRelease()
        {
            TestGame.Sensors("C1, controller, pressed=ZP_Left_Joy\n", 1);
            // Holding the brake key for 1.5 s makes it a long press, and the brakes must stay on
            // until the key is released.
            Thread.Sleep(1500);
            TestGame.Frames(1);
            Assert.True(DataTransceiver.VirtualGearBox.BrakesApplied);
            TestGame.Sensors("C1, controller, pressed=\n", 1);
            TestGame.Frames(1);
            Assert.False(DataTransceiver.VirtualGearBox.BrakesApplied);
        }

        [Fact]
        public void ADeviceChoiceIsKeptInTheIni()
        {
            TestGame.Sensors("H1, hr, bpm=140\nH2, hr, bpm=150\n", 2);
            IDeviceInfo first = DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.HeartRate);
            // With two heart-rate sensors, the first is current and can be skipped.
            Assert.True(DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.HeartRate));

            DeviceInfo.Configure(new DeviceSelectionConfig { DeviceFunction = DeviceFunctionType.HeartRate, DeviceInfo = first, Action = DeviceSelectionAction.Skip });
            IDeviceInfo second = DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.HeartRate);
            Assert.NotEqual(first.Name, second.Name);
            // After the skip the second is current, and with no third sensor there is nothing left
            // to skip.
            Assert.False(DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.HeartRate));

            DeviceInfo.Configure(new DeviceSelectionConfig { DeviceFunction = DeviceFunctionType.HeartRate, DeviceInfo = second, Action = DeviceSelectionAction.Lock });
            Assert.True(DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.HeartRate));
            // A lock is kept in the ini as a value beginning "Lock,".
            Assert.StartsWith("Lock,", GTA.ScriptSettings.Load(Config.UserSettingsPath + "SoltaRexConfig.ini").GetValue("devices", "HeartRate", ""));

            DeviceInfo.Configure(new DeviceSelectionConfig { DeviceFunction = DeviceFunctionType.HeartRate, Action = DeviceSelectionAction.Auto });
            Assert.Equal("Auto", Config.GetSourceDevices("HeartRate"));
            // Auto stores "Auto" and goes back to the first sensor.
            Assert.Equal(first.Name, DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.HeartRate).Name);
        }
    }
}
