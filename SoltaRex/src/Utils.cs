/*
 * Mostly static helpers shared across the mod, plus one stateful accumulator. Angle, semicircle
 * and unit constants feed the spherical math in Distance, BearingTo and TravelBearing, which treat
 * a PointF as X = latitude and Y = longitude in degrees and work in meters on a sphere of
 * EARTH_RADIUS. The other helpers cover screenshots, hashing, registry and locale lookups, text
 * wrapping and newline normalization, ground-height probes, steering debug lines and pace
 * formatting. NormalizedPowerHelper keeps per-instance state and counts each Add as one second.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RageCoop.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using static GTA.UI.Screen;

namespace SoltaRex
{
    public class Utils
    {
        public const string RESOURCE_DIR_NAME = "Scripts\\mod_textures\\";

        public const float KM_TO_MILES = 0.621371F;
        public const float MTS_TO_FEET = 3.28084F;
        /// <summary>
        /// Equatorial radius in meters, used as the sphere radius by Distance and TravelBearing.
        /// </summary>
        public const float EARTH_RADIUS = 6378137;
        public const float MPS_TO_KMH = 3.6F;
        public const float MPS_TO_MPH = 2.23694F;
        public static double DegToRad(float angleDeg)
        {
            return angleDeg * Math.PI / 180;
        }
        public static float RadToDeg(double angleRad)
        {
            return (float)(angleRad * 180 / Math.PI);
        }
        /// <summary>
        /// 2^31 semicircles make 180 degrees, and the result is truncated toward zero, so 90
        /// degrees gives 1073741824.
        /// </summary>
        public static int DegToSemicircles(float angleDeg)
        {
            return (int)(angleDeg / (180.0f / 2147483648));
        }
        /// <summary>
        /// A null input leaves angleDeg null, and the cast on return then throws
        /// InvalidOperationException.
        /// </summary>
        public static float SemicirclesToDeg(int? angleSemi)
        {
            float? angleDeg = angleSemi * (180.0f / 2147483648);
            return (float)angleDeg;
        }
        /// <summary>
        /// Returns the point reached from `from` after `distance` meters along bearing brng, given
        /// in radians; a distance of 0 returns `from` unchanged.
        /// </summary>
        public static PointF TravelBearing(PointF from, double brng, double distance)
        {
            if (distance != 0)
            {
                double lat1 = DegToRad(from.X);
                double lon1 = DegToRad(from.Y);
                double d = distance / EARTH_RADIUS;
                double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brng));
                double lon2 = lon1 + Math.Atan2(Math.Sin(brng) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
                // Folds a longitude past +π back by a full turn: 3.5 rad becomes about −2.78 rad.
                lon2 = (lon2 + Math.PI) % (2 * Math.PI) - Math.PI;
                return new PointF() { X = RadToDeg(lat2), Y = RadToDeg(lon2), };
            }
            else
            {
                return from;
            }
        }
        /// <summary>
        /// Works for angles down to −360: −90 gives 270 and 450 gives 90. Below −360 the result
        /// stays negative, because % keeps the sign of the dividend.
        /// </summary>
        public static float NormalizeAngle(float angle)
        {
            return (angle + 360) % 360;
        }
        /// <summary>
        /// Haversine great-circle distance in meters between two latitude/longitude points; one
        /// degree of latitude along a meridian comes to about 111,319 m.
        /// </summary>
        public static double Distance(PointF from, PointF to)
        {
            //https://github.com/mathnet/mathnet-spatial/tree/master/src/MathNet.Spatial
            double latDistance = DegToRad(to.X) - DegToRad(from.X);
            double lonDistance = DegToRad(to.Y) - DegToRad(from.Y);
            double lat1 = DegToRad(from.X);
            double lat2 = DegToRad(to.X);

            double a = (Math.Sin(latDistance / 2) * Math.Sin(latDistance / 2)) + (Math.Cos(lat1) * Math.Cos(lat2) * (Math.Sin(lonDistance / 2) * Math.Sin(lonDistance / 2)));
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return EARTH_RADIUS * c;
        }
        /// <summary>
        /// Initial bearing in radians from `from` toward `to`, clockwise from north, plus π/2, so
        /// the result lies in (−π/2, 3π/2]. A target due north yields π/2, and one due east along
        /// the equator yields π.
        /// </summary>
        public static double BearingTo(PointF from, PointF to)
        {
            //https://github.com/mathnet/mathnet-spatial/tree/master/src/MathNet.Spatial

            double lat1 = DegToRad(to.X);
            var lat2 = DegToRad(from.X);
            var dLon = DegToRad(to.Y) - DegToRad(from.Y);

            var y = Math.Sin(dLon) * Math.Cos(lat1);
            var x = Math.Cos(lat2) *
                                Math.Sin(lat1) -
                                Math.Sin(lat2) *
                                Math.Cos(lat1) *
                                Math.Cos(dLon);
            return Math.Atan2(y,  x) + (Math.PI / 2);
        }
        /// <summary>
        /// Sign-preserving cube root, needed because Math.Pow returns NaN for a negative base with
        /// exponent 1/3; −8 gives about −2.
        /// </summary>
        public static double Cbrt(double number)
        {
            double cbrt = Math.Pow(Math.Abs(number), (double)1 / 3);
            return (number < 0) ? -cbrt : cbrt;
        }
        /// <summary>
        /// Copies a screen area the size of the game resolution, starting XOffset pixels from the
        /// left, into a JPEG and then posts a ticker notification; sequence 7 appears in the file
        /// name as 07.
        /// </summary>
        public static void ScreenShot(DateTime date, int XOffset, int sequence)
        {
            Size resolution = Resolution;
            Point pointSource = new Point(XOffset, 0);
            Size blockRegionSize = resolution;
            string dateTimeString = date.ToString("yyyyMMdd_HHmmss");
            using (Bitmap bmp = new Bitmap(resolution.Width, resolution.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(pointSource, Point.Empty, blockRegionSize);
                }
                // The folder path is joined by plain concatenation, so Config.UserActivitiesPath
                // must end with a separator.
                string fileName = Config.UserActivitiesPath + String.Format("SoltaRex_{0}_{1:D2}.jpg", dateTimeString, sequence);
                bmp.Save(fileName, ImageFormat.Jpeg);
                Notification.PostTicker(Format(Properties.Strings.ScreenshotSaved), true, true);
            }
        }
        public static string GetActiveControlValues()
        {
            string str_val = "";
            IEnumerator enumerator = Enum.GetValues(typeof(GTA.Control)).GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Only controls whose normalized value is non-zero are appended, each as its
                // integer value followed by "(value:enabled);".
                Control coded_param = (Control)enumerator.Current;
                float normalizedValue = Game.GetControlValueNormalized(coded_param);
                bool enabled = Game.IsControlEnabled(coded_param);
                if (normalizedValue != 0.0f)
                {
                    str_val += ((int)(coded_param)).ToString() + String.Format("({0}:{1});", normalizedValue, enabled);
                }
            }
            return str_val;
        }
        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?' before hashing; the result is 32
        /// uppercase hex digits.
        /// </summary>
        public static string GetMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] dataToChecksum = Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(dataToChecksum);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Same scheme as GetMD5Hash, giving 128 uppercase hex digits.
        /// </summary>
        public static string GetSHA512Hash(string input)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] dataToChecksum = Encoding.ASCII.GetBytes(input);
                byte[] hash = sha512.ComputeHash(dataToChecksum);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
        public static string GetRegistryKeyValue(string registryPath, string registryKeyName)
        {
            string registryResult = string.Empty;
            RegistryKey localKey = null;
            // The registry view follows the OS bitness, so a 32-bit process on 64-bit Windows
            // still reads the 64-bit HKLM view.
            if (Environment.Is64BitOperatingSystem)
            {
                localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            localKey = localKey.OpenSubKey(registryPath);
            // A missing subkey or value yields an empty string, not null.
            if (localKey != null)
            {
                var value = localKey.GetValue(registryKeyName);
                if (value != null)
                    registryResult = value.ToString();
                localKey.Close();
            }
            return registryResult;
        }
        public static string GetScreenResolution()
        {
            return Resolution.Width.ToString() + " x " + Resolution.Height.ToString();
        }
        /// <summary>
        /// Wraps each input line at spaces. A word starts a new line when the current length plus
        /// the word's length reaches maxLineLen, without counting the joining space. With
        /// maxLineLen 6, "aa bb cc" becomes "aa bb\ncc\n"; every line, including the last, ends in
        /// '\n'.
        /// </summary>
        public static string LineWrap(string str, int maxLineLen)
        {
            string output = "";
            string[] tmp_lines = str.Split('\n');
            foreach (String tmp_line in tmp_lines)
            {
                string[] tmp_words = tmp_line.Split(' ');
                string line = "";
                foreach (string word in tmp_words)
                {
                    if ((line.Length + word.Length) >= maxLineLen)
                    {
                        output += line + "\n";
                        line = word;
                    }
                    else if (line.Length > 0)
                        line += " " + word;
                    else
                        line = word;
                }
                output += line + "\n";
            }
            return output;
        }
        /// <summary>
        /// Returns the first row of words when the text is laid out in rows of max characters, or
        /// an empty string for blank text.
        /// </summary>
        public static string LineCrop(string text, int max)
        {
            int charCount = 0;
            string result = "";
            string[] lines = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // charCount runs through the words in order and counts each with one trailing space.
            // When a word would reach the row's end, charCount is first padded up to the next
            // multiple of max; rows are then grouped by charCount / max. With max 6, "aa bb cc"
            // returns "aa": "aa" ends at 3, and "bb" would reach 6, so it is pushed to 9 and lands
            // in row 1.
            lines = lines
                 .Select(w => new { w, cc = charCount += ((charCount % max) + w.Length + 1 >= max ? (max - (charCount % max)) : 0) + w.Length + 1 })
                 .GroupBy(x => x.cc / max)
                 .Select(g => String.Join(" ", g.Select(x => x.w).ToArray()))
                 .ToArray();
            if (lines.Length >= 1)
            {
                return lines.First();
            }
            return result;
        }
        /// <summary>
        /// Counts '\n' separators plus one: an empty string gives 1, and a trailing newline adds an
        /// empty last line.
        /// </summary>
        public static int LineCount(string text)
        {
            string[] lines = text.Split('\n');
            return lines.Length;
        }
        /// <summary>
        /// Order matters: "\n\r" and "\r\n" each become a single '\n' before lone '\r' is replaced;
        /// otherwise "a\r\nb" would become "a\n\nb".
        /// </summary>
        public static string ConvertCRLF2LF(string text)
        {
            text = text.Replace("\n\r", "\n");
            text = text.Replace("\r\n", "\n");
            text = text.Replace("\r", "\n");
            return text;
        }
        /// <summary>
        /// Passes through String.Format, so braces in the format string are placeholders; the
        /// single-argument overload below skips String.Format and leaves braces literal.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return ConvertCRLF2LF(String.Format(format, args));
        }
        public static string Format(string text)
        {
            return ConvertCRLF2LF(text);
        }
        public static RegionInfo GetRegionInfo()
        {
            // The result is null when the Geo key or the Nation value is missing, or when no
            // culture has that GeoId.
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
            string geoID = (string)key?.GetValue("Nation");
            if (geoID == null)
                return null;
            // Builds a RegionInfo for each specific culture and re-parses geoID for each one until
            // a GeoId matches; a non-numeric Nation value makes Int32.Parse throw FormatException.
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(x => new RegionInfo(x.ToString()))
                .FirstOrDefault(r => r.GeoId == Int32.Parse(geoID));
        }

        /// <summary>
        /// Any game language without a case here falls back to en-US.
        /// </summary>
        public static string GetLocalizationLanguageCode()
        {
            string languageCode = "en-US";
            switch (Game.Language)
            {
                case GTA.Language.American:
                    languageCode = "en-US";
                    break;
                case GTA.Language.French:
                    languageCode = "fr-FR";
                    break;
                case GTA.Language.German:
                    languageCode = "de-DE";
                    break;
                case GTA.Language.Italian:
                    languageCode = "it-IT";
                    break;
                case GTA.Language.Spanish:
                    languageCode = "es-ES";
                    break;
                case GTA.Language.Portuguese:
                    languageCode = "pt-BR";
                    break;
                case GTA.Language.Polish:
                    languageCode = "pl-PL";
                    break;
                case GTA.Language.Russian:
                    languageCode = "ru-RU";
                    break;
                case GTA.Language.Korean:
                    languageCode = "ko-KR";
                    break;
                case GTA.Language.ChineseTraditional:
                    languageCode = "zh-TW";
                    break;
                case GTA.Language.Japanese:
                    languageCode = "ja-JP";
                    break;
                case GTA.Language.Mexican:
                    languageCode = "es-MX";
                    break;
                case GTA.Language.ChineseSimplified:
                    languageCode = "zh-CN";
                    break;
                default: break;
            }

            return languageCode;
        }

        /// <summary>
        /// Retries the ground probe up to 100 times, waiting 50 ms after each miss. If every probe
        /// misses, the calling script is blocked for about 5 s and float.MinValue is returned as a
        /// sentinel.
        /// </summary>
        public static float GetElevationNoFail(GTA.Math.Vector3 position)
        {
            float result;
            bool found = false;
            int attempt = 0;

            do
            {
                found = World.GetGroundHeight(position, out result);
                if (!found)
                    GTA.Script.Wait(50);
                attempt++;
            }
            while (!found && attempt < 100);

            if (!found)
                result = float.MinValue;

            return result;
        }

        /// <summary>
        /// Makes a single probe; on a miss, the position's own Z is returned.
        /// </summary>
        public static float GetElevationOrDefault(GTA.Math.Vector3 position)
        {
            if (!World.GetGroundHeight(position, out var groundHeight))
                groundHeight = position.Z;
            return groundHeight;
        }
        /// <summary>
        /// Human peds that hate the player count as enemies, and so does any ped in combat, in
        /// melee or shooting, whatever its relationship.
        /// </summary>
        public static bool IsEnemy(Ped ped)
        {
            return (ped.GetRelationshipWithPed(Game.Player.Character) == Relationship.Hate && ped.IsHuman)
                || ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting;
        }
        /// <summary>
        /// Draws a debug overlay from a point half a wheelbase ahead of the vehicle and 0.3 lower:
        /// red lines at ±maxTurnAngle, orange at ±maxSteerAngle and blue at the current
        /// SteeringAngle. The angles are in degrees, and the lines are as long as the forward
        /// vector. World.DrawLine lasts one frame, so this must be called every tick.
        /// </summary>
        public static void DrawSteeringAngles(Vehicle veh, float maxSteerAngle, float maxTurnAngle, float wheelbase)
        {
            Vector3 origin = veh.Position + veh.ForwardVector * wheelbase / 2f;
            origin.Z = origin.Z - 0.3f;

            Vector3 ahead = (veh.ForwardVector);

            Vector3 dirLeft = rotateVectorToAngle2D(ahead, maxTurnAngle);
            Vector3 dirRight = rotateVectorToAngle2D(ahead, -maxTurnAngle);

            Vector3 dirLeftWheel = rotateVectorToAngle2D(ahead, maxSteerAngle);
            Vector3 dirRightWheel = rotateVectorToAngle2D(ahead, -maxSteerAngle);

            Vector3 currentDir = rotateVectorToAngle2D(ahead, veh.SteeringAngle);

            World.DrawLine(origin, origin + dirLeft, System.Drawing.Color.Red);
            World.DrawLine(origin, origin + dirRight, System.Drawing.Color.Red);

            World.DrawLine(origin, origin + dirLeftWheel, System.Drawing.Color.Orange);
            World.DrawLine(origin, origin + dirRightWheel, System.Drawing.Color.Orange);

            World.DrawLine(origin, origin + currentDir, System.Drawing.Color.Blue);
        }
        /// <summary>
        /// Rotates about the Z axis by angle_deg, counterclockwise in the X–Y plane, and keeps Z:
        /// (1, 0, z) at 90 degrees becomes (0, 1, z).
        /// </summary>
        private static Vector3 rotateVectorToAngle2D(Vector3 v, float angle_deg)
        {
            double angle_rad = Utils.DegToRad(angle_deg);
            double rad_cos = Math.Cos(angle_rad);
            double rad_sin = Math.Sin(angle_rad);

            float x = (float)(v.X * rad_cos - v.Y * rad_sin);
            float y = (float)(v.X * rad_sin + v.Y * rad_cos);

            return new Vector3(x, y, v.Z);
        }
        /// <summary>
        /// Converts a speed in meters per second into seconds per kilometer, or per mile when
        /// ImperialUnits is set, truncated. 5 m/s gives 200 s/km or 321 s/mile, and a speed of 0 or
        /// below gives 0.
        /// </summary>
        public static long SpeedToPace(float speed, bool ImperialUnits)
        {
            float factor = ImperialUnits ? 1609.34f : 1000.0f;
            long pace = 0;
            if (speed > 0)
            {
                pace = (long)(factor / speed);
            }
            return pace;
        }
        /// <summary>
        /// Shows the value as mm:ss: 200 gives "03:20" and 321 gives "05:21".
        /// </summary>
        public static string FormatPace(long timeValue)
        {
            long hours = timeValue / 3600;
            int minutes = (int)(timeValue % 3600);
            var seconds = minutes % 60;
            minutes = minutes / 60;
            return String.Format("{0:D2}:{1:D2}", minutes, seconds);
        }

        /// <summary>
        /// Running normalized power: a 30-sample moving average of positive power is raised to the
        /// fourth power, averaged over time, and taken back to the fourth root in NormalizedPower.
        /// </summary>
        public class NormalizedPowerHelper
        {
            private const int NP_WINDOW_SIZE = 30;
            List<float> normPowerWindow = new List<float>();
            private long normPowerAccumulator;
            private long timeSeconds;

            public void Add(int power)
            {
                // Time advances on every call, zero power included, but only positive samples
                // enter the window, so zero readings delay filling it.
                timeSeconds += 1;
                if (power > 0)
                {
                    normPowerWindow.Add(power);
                    if (normPowerWindow.Count >= NP_WINDOW_SIZE)
                    {
                        // The average is truncated to whole watts before the fourth power; 250 W
                        // gives 3,906,250,000, which fits in a long.
                        long avg = (int)normPowerWindow.Average();
                        avg = (long)Math.Pow(avg, 4);
                        // Counts time since a full window first became possible; nothing is folded
                        // in until more than 30 calls have been made.
                        long secondsFromStart = timeSeconds - 30;
                        if (secondsFromStart > 0)
                        {
                            // Incremental mean, where the new value gets weight
                            // 1/secondsFromStart: an accumulator of 100 after 3 seconds plus a new
                            // 200 at second 4 gives (300 + 200) / 4 = 125.
                            normPowerAccumulator = (long)((double)((normPowerAccumulator * (secondsFromStart - 1)) + avg) / (float)secondsFromStart);
                        }
                        normPowerWindow.RemoveAt(0);
                    }
                }
            }
            public bool Empty => normPowerWindow.Count == 0;
            /// <summary>
            /// A full window drops its oldest sample at once, so between adds it holds one less.
            /// </summary>
            public bool Valid => (normPowerWindow.Count == NP_WINDOW_SIZE - 1) && (normPowerAccumulator != 0);
            /// <summary>
            /// Fourth root of the mean fourth power; an accumulator of 3,906,250,000 gives 250.
            /// </summary>
            public float NormalizedPower => (float)Math.Pow(normPowerAccumulator, 0.25);
            public float IntensityFactor => NormalizedPower / Config.UserFTP;
            /// <summary>
            /// Training stress score, computed as seconds × NP × IF / (FTP × 3600) × 100; an hour
            /// at NP equal to FTP gives 100.
            /// </summary>
            public float TSS => (timeSeconds * NormalizedPower * IntensityFactor) / ((Config.UserFTP) * 36f);
        }
        public static VehicleDrivingFlags CustomDrivingStyle = VehicleDrivingFlags.AvoidVehicles | VehicleDrivingFlags.AvoidEmptyVehicles | VehicleDrivingFlags.AvoidObjects | VehicleDrivingFlags.AllowWrongWay | VehicleDrivingFlags.AllowMedianCrossing;
    }
}
