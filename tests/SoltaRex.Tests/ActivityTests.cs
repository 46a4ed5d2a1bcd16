// Tests of the activity: a ride recorded from given readings is written to a FIT file that the summary
// screen's decoder reads back and draws on the map, and it is summarised; the file also holds the timer
// events, a lap, the session with the totals and the activity.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GTA.Math;
using Xunit;

namespace SoltaRex.Tests
{
    public class ActivityTests
    {
        [Fact]
        public void ARideIsWrittenReadBackAndSummarised()
        {
            float ftp = Config.UserFTP;
            byte hrMax = Config.UserHRMax;
            Config.UserFTP = 200;
            Config.UserHRMax = 200;
            Activity activity = new Activity(DataTransceiver.SportType.SPORT_TYPE_CYCLING, null);
            string baseName = Path.ChangeExtension(activity.ActivityFilePath, null);
            try
            {
                // Ten minutes at 5 m/s and 310 W (155% of FTP, the top zone): east for 5 minutes climbing,
                // then north descending. The heart rate goes through the five zones, 2 minutes in each.
                for (int i = 0; i < 600; i++)
                {
                    Vector3 position = i < 300 ? new Vector3(i * 5, 0, i * 0.2f) : new Vector3(1495, (i - 299) * 5, 59.8f - (i - 299) * 0.1f);
                    activity.Record(i, position, 310, 90, new byte[] { 100, 130, 150, 170, 190 }[i / 120], 5, 1000 + i * 5);
                }
                Assert.True(activity.End());
                Assert.Equal(Config.UserActivitiesPath + "SoltaRex_" + activity.StartDateLocal.ToString("yyyyMMdd_HHmmss") + ".fit", activity.ActivityFilePath);

                FitActivityDecoder decoder = new FitActivityDecoder();
                decoder.LoadFile(activity.ActivityFilePath);
                Assert.True(decoder.Ready);
                Assert.Equal(2995, activity.TotalDistance);
                Assert.Equal(activity.TotalDistance, decoder.TotalDistance);
                Assert.Equal(59.8, activity.ElevationGain, 1);
                Assert.Equal(30, activity.ElevationLoss, 1);
                Assert.Equal(activity.ElevationGain, decoder.TotalElevationUp, 1);
                Assert.Equal(activity.ElevationLoss, decoder.TotalElevationDown, 1);

                // The route starts at the map's origin pixel (322, 605), at 0.081 px/m: east is right, north up.
                decoder.GenerateImages("Scripts/mod_textures/gtavsatmap_700x900.png", baseName + "_ride_map.png", baseName + "_ride_prf.png");
                using (Bitmap map = new Bitmap(baseName + "_ride_map.png"))
                {
                    Assert.Equal(Color.Red.ToArgb(), map.GetPixel(322 + (int)(1000 * 0.081f), 605).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), map.GetPixel(443, 605 - (int)(1000 * 0.081f)).ToArgb());
                }

                Assert.Equal(599000, activity.TotalMovingTime);
                Assert.Equal(5, activity.AverageSpeed, 3);
                Assert.Equal(310, activity.AveragePower);
                Assert.Equal(310, activity.NormPower, 1);
                Assert.Equal(600 * 310 * 1.55 / (200 * 36), activity.TSS, 1);
                Assert.Equal(186 / 0.24 / 4.184, activity.Calories, 1);
                Assert.Equal(new[] { 0, 0, 0, 0, 0, 600 }, activity.PowerZoneTimes);
                Assert.Equal(new[] { 120, 120, 120, 120, 120 }, activity.HRZoneTimes);
                Assert.Equal(148, activity.AverageHeartRate);
                Assert.Equal(190, activity.MaxHeartRate);
                Assert.Equal(90, activity.AverageCadence);
            }
            finally
            {
                Config.UserFTP = ftp;
                Config.UserHRMax = hrMax;
                foreach (string file in Directory.GetFiles(Config.UserActivitiesPath, Path.GetFileName(baseName) + "*"))
                    File.Delete(file);
            }
        }

        [Fact]
        public void TheFileHoldsTimerEventsLapSessionAndActivity()
        {
            Activity activity = new Activity(DataTransceiver.SportType.SPORT_TYPE_CYCLING, null);
            for (int i = 0; i < 60; i++)
                activity.Record(i, new Vector3(i * 8, 0, 0), 200, 90, 140, 8, i * 8);
            Assert.True(activity.End());
            List<Dynastream.Fit.Mesg> messages = new List<Dynastream.Fit.Mesg>();
            using (FileStream stream = File.OpenRead(activity.ActivityFilePath))
            {
                Dynastream.Fit.Decode decode = new Dynastream.Fit.Decode();
                decode.MesgEvent += (sender, e) => messages.Add(e.mesg);
                decode.Read(stream);
            }
            File.Delete(activity.ActivityFilePath);

            // file_id, timer start, the records, timer stop, lap, session, activity (device_info left out).
            Assert.Equal(new ushort[] { 0, 21, 21, 19, 18, 34 }, messages.Select(m => m.Num).Where(n => n != 20 && n != 23));
            var session = messages.Single(m => m.Num == 18).Fields;
            // Raw values: total_distance in cm, total_timer_time in ms, avg_speed in mm/s, avg_power in W.
            Assert.Equal(59 * 8 * 100.0, session[9].Values[0]);
            Assert.Equal(59 * 1000.0, session[8].Values[0]);
            Assert.Equal(8 * 1000.0, session[14].Values[0]);
            Assert.Equal(200.0, session[20].Values[0]);
        }

        [Fact]
        public void ReadingsMissingShowAsNone()
        {
            Assert.False(new Activity(DataTransceiver.SportType.SPORT_TYPE_RUNNING, null).End());

            Activity activity = new Activity(DataTransceiver.SportType.SPORT_TYPE_RUNNING, null);
            activity.Record(0, Vector3.Zero, -1, 255, 255, 0, 0);
            activity.Record(1, Vector3.Zero, -1, 255, 255, 0, 0);
            Assert.True(activity.End());
            File.Delete(activity.ActivityFilePath);

            Assert.Equal(255, activity.AverageHeartRate);
            Assert.Equal(255, activity.MaxHeartRate);
            Assert.Equal(0, activity.AveragePower);
            Assert.Equal(0, activity.AverageCadence);
            Assert.Equal(new int[6], activity.PowerZoneTimes);
            Assert.Equal(0, activity.TotalMovingTime);
            Assert.Equal(0, activity.AverageSpeed);
        }
    }
}
