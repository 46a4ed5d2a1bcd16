// Activity: one ride or run. It records the readings once a second, writes them to a FIT activity file
// and computes the figures that the summary screen shows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using GTA.Math;

namespace SoltaRex
{
    /// <summary>
    /// Made when the rider starts; Update is called every tick and End when the ride is over. Records are
    /// one second apart: each record after the first closes one second of the ride.
    /// </summary>
    public class Activity
    {
        /// <summary>
        /// FIT manufacturer code for a development (unregistered) product.
        /// </summary>
        private const ushort FIT_MANUFACTURER_DEVELOPMENT = 255;
        /// <summary>
        /// Share of the burnt food energy that reaches the pedals. With 4.184 kJ per kcal this gives about
        /// 1 kcal per kJ of work.
        /// </summary>
        private const float GROSS_EFFICIENCY = 0.24f;
        private const float KJ_PER_KCAL = 4.184f;
        /// <summary>
        /// Lower limits of HR zones 2 to 5, as a fraction of Config.UserHRMax.
        /// </summary>
        private static readonly float[] HR_ZONE_LIMITS = { 0.6f, 0.7f, 0.8f, 0.9f };

        private class Sample
        {
            public double Seconds;
            public int Latitude;
            public int Longitude;
            public float Altitude;
            public float Distance;
            public float Speed;
            public int Power;
            public byte Cadence;
            public byte HeartRate;
        }

        private readonly List<Sample> samples = new List<Sample>();
        private float startDistance;
        private double nextRecordSeconds;

        public DateTime StartDateLocal { get; }
        /// <summary>
        /// The workout ridden, or null for a free ride; set when one is chosen during the activity.
        /// </summary>
        public Workouts.Workout Workout { get; set; }
        public DataTransceiver.SportType SportType { get; }
        public string ActivityName { get; }
        /// <summary>
        /// UserActivitiesPath + "SoltaRex_yyyyMMdd_HHmmss.fit": the summary images and screenshots share its name.
        /// </summary>
        public string ActivityFilePath { get; }

        // The summary, set by End.
        /// <summary>
        /// Metres.
        /// </summary>
        public float TotalDistance { get; private set; }
        public float ElevationGain { get; private set; }
        public float ElevationLoss { get; private set; }
        /// <summary>
        /// Milliseconds with a speed above zero: the seconds closed by a moving record.
        /// </summary>
        public long TotalMovingTime { get; private set; }
        public float AveragePower { get; private set; }
        public float NormPower { get; private set; }
        public float TSS { get; private set; }
        public float Calories { get; private set; }
        /// <summary>
        /// Metres per second of moving time.
        /// </summary>
        public float AverageSpeed { get; private set; }
        /// <summary>
        /// Average of the non-zero readings.
        /// </summary>
        public float AverageCadence { get; private set; }
        /// <summary>
        /// 255 without heart-rate readings.
        /// </summary>
        public float AverageHeartRate { get; private set; }
        /// <summary>
        /// 255 without heart-rate readings.
        /// </summary>
        public byte MaxHeartRate { get; private set; }
        /// <summary>
        /// Seconds in power zones 1 to 6; the top zone of Workout.GetPowerZoneFromPower counts in zone 6.
        /// </summary>
        public int[] PowerZoneTimes { get; private set; }
        /// <summary>
        /// Seconds in heart-rate zones 1 to 5: under 60%, 60-70%, 70-80%, 80-90% and over 90% of Config.UserHRMax.
        /// </summary>
        public int[] HRZoneTimes { get; private set; }

        /// <summary>
        /// Starts the activity now.
        /// </summary>
        public Activity(DataTransceiver.SportType sportType, Workouts.Workout workout)
        {
            StartDateLocal = DateTime.Now;
            SportType = sportType;
            Workout = workout;
            ActivityName = sportType == DataTransceiver.SportType.SPORT_TYPE_RUNNING ? "SoltaRex run" : "SoltaRex ride";
            ActivityFilePath = Config.UserActivitiesPath + "SoltaRex_" + StartDateLocal.ToString("yyyyMMdd_HHmmss") + ".fit";
        }

        /// <summary>
        /// Records the readings of DataTransceiver once a second.
        /// </summary>
        /// <param name="worldPosition">Rider position: X east, Y north, Z altitude, in metres</param>
        public void Update(Vector3 worldPosition)
        {
            double seconds = (DateTime.Now - StartDateLocal).TotalSeconds;
            if (seconds >= nextRecordSeconds)
            {
                nextRecordSeconds = Math.Floor(seconds) + 1;
                Record(seconds, worldPosition, DataTransceiver.Power_w, DataTransceiver.Cadence_rpm, DataTransceiver.HeartRate, DataTransceiver.Speed_ms, DataTransceiver.TotalDistance_m);
            }
        }

        /// <summary>
        /// Adds one record. Power -1 and cadence or heart rate 255 mean no reading; the distance counts from
        /// the first record's.
        /// </summary>
        internal void Record(double seconds, Vector3 position, int power, byte cadence, byte heartRate, float speed, float distance)
        {
            if (samples.Count == 0)
                startDistance = distance;
            PointF gps = Utils.TravelBearing(Config.InitialGPSPoint, Math.Atan2(position.X, position.Y), Math.Sqrt(position.X * position.X + position.Y * position.Y));
            samples.Add(new Sample
            {
                Seconds = seconds,
                Latitude = Utils.DegToSemicircles(gps.X),
                Longitude = Utils.DegToSemicircles(gps.Y),
                Altitude = position.Z,
                Distance = distance - startDistance,
                Speed = speed,
                Power = power,
                Cadence = cadence,
                HeartRate = heartRate
            });
        }

        /// <summary>
        /// Computes the summary and writes the FIT file. False when nothing was recorded or the file could
        /// not be written.
        /// </summary>
        public bool End()
        {
            if (samples.Count == 0)
                return false;

            TotalDistance = samples.Last().Distance;
            TotalMovingTime = samples.Skip(1).Count(s => s.Speed > 0) * 1000L;
            AverageSpeed = TotalMovingTime > 0 ? TotalDistance * 1000 / TotalMovingTime : 0;
            for (int i = 1; i < samples.Count; i++)
            {
                float climb = samples[i].Altitude - samples[i - 1].Altitude;
                if (climb > 0)
                    ElevationGain += climb;
                else
                    ElevationLoss -= climb;
            }

            int[] power = samples.Where(s => s.Power >= 0).Select(s => s.Power).ToArray();
            AveragePower = power.Length > 0 ? (float)power.Average() : 0;
            Calories = power.Sum(p => (long)p) / 1000f / GROSS_EFFICIENCY / KJ_PER_KCAL;
            PowerZoneTimes = new int[6];
            foreach (int p in power)
                PowerZoneTimes[Math.Min(5, (int)Workouts.Workout.GetPowerZoneFromPower(p))]++;
            Utils.NormalizedPowerHelper normalizedPower = new Utils.NormalizedPowerHelper();
            samples.ForEach(s => normalizedPower.Add(s.Power));
            NormPower = normalizedPower.NormalizedPower;
            TSS = normalizedPower.TSS;

            byte[] cadence = samples.Select(s => s.Cadence).Where(c => c != 255 && c > 0).ToArray();
            AverageCadence = cadence.Length > 0 ? (float)cadence.Average(c => c) : 0;
            byte[] heartRate = samples.Select(s => s.HeartRate).Where(h => h != 255).ToArray();
            AverageHeartRate = heartRate.Length > 0 ? (float)heartRate.Average(h => h) : 255;
            MaxHeartRate = heartRate.Length > 0 ? heartRate.Max() : (byte)255;
            HRZoneTimes = new int[5];
            byte hrMax = Config.UserHRMax;
            foreach (byte h in heartRate)
                HRZoneTimes[HR_ZONE_LIMITS.Count(limit => h >= limit * hrMax)]++;

            return WriteFile();
        }

        /// <summary>
        /// Writes a file_id, a device_info for each present sensor, the timer start event, the records, the
        /// timer stop event, one lap, one session with the summary's totals and the activity.
        /// </summary>
        private bool WriteFile()
        {
            try
            {
                using (FileStream stream = new FileStream(ActivityFilePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    Dynastream.Fit.DateTime start = new Dynastream.Fit.DateTime(StartDateLocal);
                    Dynastream.Fit.Encode encoder = new Dynastream.Fit.Encode(Dynastream.Fit.ProtocolVersion.V20);
                    encoder.Open(stream);

                    Dynastream.Fit.FileIdMesg fileId = new Dynastream.Fit.FileIdMesg();
                    fileId.SetType(Dynastream.Fit.File.Activity);
                    fileId.SetManufacturer(FIT_MANUFACTURER_DEVELOPMENT);
                    fileId.SetTimeCreated(start);
                    encoder.Write(fileId);

                    // Device index 0 is the creator, this mod.
                    byte index = 1;
                    foreach (Devices.IDeviceInfo device in DataTransceiver.GetDevices().Where(d => d.Present).Select(d => new Devices.BLEDeviceInfo(d)))
                    {
                        Dynastream.Fit.DeviceInfoMesg deviceInfo = new Dynastream.Fit.DeviceInfoMesg();
                        deviceInfo.SetTimestamp(start);
                        deviceInfo.SetDeviceIndex(index++);
                        deviceInfo.SetDeviceType(device.FitDeviceType);
                        deviceInfo.SetManufacturer(device.ManufacturerId);
                        deviceInfo.SetSerialNumber(device.FitSerialNumber);
                        deviceInfo.SetProduct(device.FitProductNumber);
                        deviceInfo.SetSoftwareVersion(float.TryParse(device.SwVersion, out float version) ? version : (float?)null);
                        deviceInfo.SetSourceType(device.FitSourceType);
                        deviceInfo.SetProductName(device.Name);
                        encoder.Write(deviceInfo);
                    }

                    Dynastream.Fit.EventMesg timerStart = new Dynastream.Fit.EventMesg();
                    timerStart.SetTimestamp(start);
                    timerStart.SetEvent(Dynastream.Fit.Event.Timer);
                    timerStart.SetEventType(Dynastream.Fit.EventType.Start);
                    encoder.Write(timerStart);

                    foreach (Sample s in samples)
                    {
                        Dynastream.Fit.RecordMesg record = new Dynastream.Fit.RecordMesg();
                        record.SetTimestamp(new Dynastream.Fit.DateTime(StartDateLocal.AddSeconds(s.Seconds)));
                        record.SetPositionLat(s.Latitude);
                        record.SetPositionLong(s.Longitude);
                        record.SetAltitude(s.Altitude);
                        record.SetDistance(s.Distance);
                        record.SetSpeed(s.Speed);
                        record.SetPower(s.Power >= 0 ? (ushort?)s.Power : null);
                        // 255 is also FIT's "no value" for cadence and heart rate.
                        record.SetCadence(s.Cadence);
                        record.SetHeartRate(s.HeartRate);
                        encoder.Write(record);
                    }

                    Dynastream.Fit.DateTime end = new Dynastream.Fit.DateTime(StartDateLocal.AddSeconds(samples.Last().Seconds));
                    Dynastream.Fit.EventMesg timerStop = new Dynastream.Fit.EventMesg();
                    timerStop.SetTimestamp(end);
                    timerStop.SetEvent(Dynastream.Fit.Event.Timer);
                    timerStop.SetEventType(Dynastream.Fit.EventType.StopAll);
                    encoder.Write(timerStop);

                    // The timer counts the moving time, the time that the summary shows.
                    Dynastream.Fit.LapMesg lap = new Dynastream.Fit.LapMesg();
                    lap.SetTimestamp(end);
                    lap.SetStartTime(start);
                    lap.SetTotalElapsedTime((float)samples.Last().Seconds);
                    lap.SetTotalTimerTime(TotalMovingTime / 1000f);
                    lap.SetTotalDistance(TotalDistance);
                    encoder.Write(lap);

                    int maxPower = samples.Max(s => s.Power);
                    Dynastream.Fit.SessionMesg session = new Dynastream.Fit.SessionMesg();
                    session.SetTimestamp(end);
                    session.SetStartTime(start);
                    session.SetSport(SportType == DataTransceiver.SportType.SPORT_TYPE_RUNNING ? Dynastream.Fit.Sport.Running : Dynastream.Fit.Sport.Cycling);
                    session.SetTotalElapsedTime((float)samples.Last().Seconds);
                    session.SetTotalTimerTime(TotalMovingTime / 1000f);
                    session.SetTotalDistance(TotalDistance);
                    session.SetTotalCalories((ushort)Calories);
                    session.SetAvgSpeed(AverageSpeed);
                    session.SetAvgPower((ushort)AveragePower);
                    session.SetMaxPower(maxPower >= 0 ? (ushort?)maxPower : null);
                    // 255, no heart rate, is also FIT's "no value".
                    session.SetAvgHeartRate((byte)Math.Round(AverageHeartRate));
                    session.SetMaxHeartRate(MaxHeartRate);
                    session.SetAvgCadence((byte)Math.Round(AverageCadence));
                    session.SetTotalAscent((ushort)ElevationGain);
                    encoder.Write(session);

                    Dynastream.Fit.ActivityMesg activityMesg = new Dynastream.Fit.ActivityMesg();
                    activityMesg.SetTimestamp(end);
                    activityMesg.SetTotalTimerTime(TotalMovingTime / 1000f);
                    activityMesg.SetNumSessions(1);
                    encoder.Write(activityMesg);
                    encoder.Close();
                }
                Log.Information($"Activity written to {ActivityFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to write {ActivityFilePath}, {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Saves a screen copy, from the given offset, as "activity file name_tag.jpg" next to the activity
        /// file.
        /// </summary>
        public void ScreenShot(int xOffset, int yOffset, string tag)
        {
            string fileName = Path.ChangeExtension(ActivityFilePath, null) + "_" + tag + ".jpg";
            try
            {
                Size resolution = GTA.UI.Screen.Resolution;
                using (Bitmap bmp = new Bitmap(resolution.Width, resolution.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(new Point(xOffset, yOffset), Point.Empty, resolution);
                    }
                    bmp.Save(fileName, ImageFormat.Jpeg);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to save {fileName}, {ex.Message}");
            }
        }
    }
}
