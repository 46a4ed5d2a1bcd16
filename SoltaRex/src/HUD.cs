/*
 * Draws a sport computer dashboard from a HUDData snapshot each frame it is called, building every
 * number out of per-character digit sprites. Texture files are looked up by key in one table, and
 * screen positions in another table as fractions of the screen. Show and Hide set the static
 * hidden flag and the fade target. DrawDashboard then steps displayAlpha toward that target on
 * each call, so the dashboard fades in over successive frames. Unit textures are switched between
 * metric and imperial at the start of every draw, following Config.Imperial.
 */
using GTA;
using GTA.Math;
using GTA.UI;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;

namespace SoltaRex
{
    class HUD
    {
        private const string DIR_NAME = @"Scripts\mod_textures\";
        private const float SMALL_DIGITS_SCALE = 0.65f;
        private const float SMALLEST_DIGITS_SCALE = 0.5f;
        private const float SUBSCRIPT_DIGITS_SCALE = 0.3f;
        private const float MAX_ALPHA = 0.6f;

        /// <summary>
        /// Pairs an image path with a width multiplier. DrawDigits multiplies digitSizeX by the
        /// multiplier to get a glyph's width, so 0.5 makes a glyph half as wide as a digit.
        /// </summary>
        private class TextureInfo
        {
            public string FileName { get; set; }
            public float WidthScale { get; set; }
            public TextureInfo(string filename, float wscale = 1.0f)
            {
                FileName = filename;
                WidthScale = wscale;
            }
        }

        /// <summary>
        /// Anchor points as fractions of screen width and height. Sprites multiply them by
        /// Screen.Width and Screen.Height. DrawDigits treats the point as the right edge of the
        /// number it draws.
        /// </summary>
        private static Dictionary<string, PointF> hudElementPosition = new Dictionary<string, PointF>(
            new Dictionary<string, PointF>
            {
                { "computer", new PointF(0.9f, 0.8f) },
                { "distance", new PointF(0.942f, 0.725f) },
                { "power",    new PointF(0.930f, 0.785f) },
                { "pace",     new PointF(0.945f, 0.785f) },
                { "speed",    new PointF(0.890f, 0.725f) },
                { "virtflag", new PointF(0.875f, 0.685f) },
                { "cadence",  new PointF(0.898f, 0.858f) },
                { "hr",       new PointF(0.952f, 0.858f) },
                { "time",     new PointF(0.945f, 0.913f) },
                { "drafting", new PointF(0.9285f, 0.654f) },

                { "cadenceicon", new PointF(0.846f, 0.830f) },
                { "hricon",      new PointF(0.904f, 0.830f) },

                { "windunits",     new PointF(0.847f, 0.943f) },
                { "slopeunits",    new PointF(0.945f, 0.970f) },
                { "speedunits",    new PointF(0.847f, 0.685f) },
                { "distanceunits", new PointF(0.947f, 0.680f) },
                { "powerunits",    new PointF(0.938f, 0.781f) },
                { "paceunits",     new PointF(0.946f, 0.763f) },
                { "ergmode",       new PointF(0.847f, 0.751f) },

                { "gears",     new PointF(0.952f, 0.973f) },
                { "gearsicon", new PointF(0.904f, 0.943f) },
                { "climb",     new PointF(0.898f, 0.973f) },
                { "climbicon", new PointF(0.846f, 0.943f) },

                { "brakeicon", new PointF(0.904f, 0.97f)}, 
                { "autogear", new PointF(0.939f, 0.943f)}
            });

        /// <summary>
        /// Single-character keys such as ".", ":" and "-" are glyphs that DrawDigits can render.
        /// Other keys are icons and unit labels used directly by DrawDashboard. Digits 0 to 9 are
        /// added by the static constructor.
        /// </summary>
        private static Dictionary<string, TextureInfo> texture = new Dictionary<string, TextureInfo>(
            new Dictionary<string, TextureInfo>()
            {
                { "Computer",      new TextureInfo(DIR_NAME + "DALSALIA_HUD.png", 1.0f) },
                { ".",             new TextureInfo(DIR_NAME + "dot-big.png",  1.0f * 0.5f) },
                { ":",             new TextureInfo(DIR_NAME + "semicol-big.png",  1.0f * 0.5f) },
                { "-",             new TextureInfo(DIR_NAME + "dash-big.png",     1.0f * 0.5f) },
                { "VirtualSpeed",  new TextureInfo(DIR_NAME + "virtual_speed.png", 1.0f) },
                { "DraftingLed",   new TextureInfo(DIR_NAME + "green_led.png", 1.0f) },
                { "HRIcon",        new TextureInfo(DIR_NAME + "heart.png", 1.0f) },
                { "CadenceIcon",   new TextureInfo(DIR_NAME + "cadence.png", 1.0f) },
                { "RunCadenceIcon",new TextureInfo(DIR_NAME + "run-cadence.png", 1.0f) },
                { "DistanceUnits", new TextureInfo(DIR_NAME + "km.png", 1.0f) },
                { "SpeedUnits",    new TextureInfo(DIR_NAME + "kmh.png", 1.0f) },
                { "PowerUnits",    new TextureInfo(DIR_NAME + "watt.png", 1.0f) },
                { "PaceUnits",     new TextureInfo(DIR_NAME + "m_km.png", 1.0f) },
                { "ERGMode",       new TextureInfo(DIR_NAME + "erg.png", 1.0f) },

                { "GearsIcon",     new TextureInfo(DIR_NAME + "gears.png", 1.0f) },
                { "BrakeIcon",     new TextureInfo(DIR_NAME + "brake.png", 1.0f) },
                { "ClimbIcon",     new TextureInfo(DIR_NAME + "climb.png", 1.0f) },
                { "Autogear",      new TextureInfo(DIR_NAME + "auto.png", 1.0f) }
            });

        private const float digitSizeX = 0.02f;
        private const float digitSizeY = 0.04f;
        private static float displayAlphaMax = MAX_ALPHA;
        /// <summary>
        /// Starts at 0 with hidden set to true, so nothing is drawn until Show is called.
        /// </summary>
        private static float displayAlpha = 0.0f;

        private static bool hidden = true;

        static HUD()
        {
            // Adds keys "0" through "9", so that every character produced by integer or time
            // formatting has a glyph.
            for(int i=0; i<10; i++)
                texture.Add(string.Format("{0}", i), new TextureInfo(string.Format("{0}{1}-big.png", DIR_NAME, i), 1.0f));
        }

        /// <summary>
        /// Rewrites the file names of the three unit textures in place. DrawDashboard calls this on
        /// every frame, so a change to Config.Imperial shows up on the next frame.
        /// </summary>
        public static void SetMeasurementSystem()
        {
            if(Config.Imperial)
            {
                texture["DistanceUnits"].FileName = DIR_NAME + "mi.png";
                texture["SpeedUnits"].FileName = DIR_NAME + "mph.png";
                texture["PaceUnits"].FileName = DIR_NAME + "m_mi.png";
            }
            else
            {
                texture["DistanceUnits"].FileName = DIR_NAME + "km.png";
                texture["SpeedUnits"].FileName = DIR_NAME + "kmh.png";
                texture["PaceUnits"].FileName = DIR_NAME + "m_km.png";
            }
        }
        
        /// <summary>
        /// Lays out characters right to left, ending at pos.X. Any character without a texture key
        /// is skipped and takes no space. The string "12.5" at scale 1 puts the centres at -0.01
        /// for "5", -0.025 for ".", -0.04 for "2" and -0.06 for "1", relative to pos.X. The sprite
        /// colour comes from displayAlpha.
        /// </summary>
        private static void DrawDigits(string digitArray, PointF pos, float alpha, float scale = 1f)
        {
            float realWidth;
            float prevRealWidth = 0.0f;
            float centerX = 0.0f;

            for (int i = digitArray.Length - 1; i >= 0; i--)
            {
                if(texture.ContainsKey(string.Format("{0}", digitArray[i])))
                {
                    string tex = texture[string.Format("{0}", digitArray[i])].FileName;
                    realWidth = digitSizeX * texture[string.Format("{0}", digitArray[i])].WidthScale;

                    // Each new centre lies half of this glyph's width plus half of the previous
                    // glyph's width to the left. This keeps neighbouring glyphs touching whatever
                    // their width.
                    centerX -= (realWidth * scale / 2f) + (prevRealWidth * scale / 2f);
                    prevRealWidth = realWidth;

                    new CustomSprite(tex, new SizeF(realWidth * scale * Screen.Width, digitSizeY * scale * Screen.Height), new PointF((pos.X + centerX) * Screen.Width , pos.Y * Screen.Height), Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255), 0f, true).Draw();
                }
            }
        }

        private static void DrawFloatNumber(float value, PointF pos, float alpha, float scale = 1f)
        {
            // The invariant culture always produces "." as the decimal separator, which has a
            // glyph. A comma would have no texture and would simply be dropped.
            DrawDigits(value.ToString("F1", CultureInfo.InvariantCulture), pos, alpha, scale);
        }

        private static void DrawIntegerNumber(int value, PointF pos, float alpha, float scale = 1f)
        {
            DrawDigits(string.Format("{0}", value), pos, alpha, scale);
        }

        /// <summary>
        /// Takes seconds. Given 3725, hours is 1, the remainder is 125, minutes is 2 and seconds is
        /// 5, so it draws "01:02:05", or "02:05" when excludehours is set. In that case whole hours
        /// are not shown at all.
        /// </summary>
        private static void DrawTime(long timeValue, PointF pos, float alpha, bool excludehours = true, float scale = 1f)
        {
            int hours, minutes, seconds;
            hours = (int)(timeValue / 3600);
            seconds = (int)(timeValue % 3600);
            minutes = seconds / 60;
            seconds = seconds % 60;
            
            if (excludehours)
                DrawDigits(minutes.ToString("D2") + ":" + seconds.ToString("D2"), pos, alpha, scale);
            else
                DrawDigits(hours.ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2"), pos, alpha, scale);
        }

        public static void DrawDashboard(HUDData data)
        {
            if (!hidden)
            {
                // These sizes are in UI units and are not scaled by the screen, unlike the
                // positions.
                const float width = 16f * 12f;
                const float height = 16 * 18f;

                SetMeasurementSystem();

                // Alpha rises by 0.02 per call, so a fade from 0 to 0.6 takes 30 frames. After
                // Hide lowers the target, alpha is clamped down to it straight away.
                if (displayAlpha < displayAlphaMax)
                    displayAlpha += digitSizeX;
                else if (displayAlpha > displayAlphaMax)
                    displayAlpha = displayAlphaMax;

                // backgound of the Computer
                new CustomSprite(texture["Computer"].FileName,
                                 new SizeF(width, height),
                                 new PointF(hudElementPosition["computer"].X * Screen.Width, hudElementPosition["computer"].Y * Screen.Height),
                                 Color.FromArgb((int)(255 * displayAlpha), 255, 255, 255), 0f, true).Draw();

                // Primary Stats
                float dist = data.distance / 1000f;
                // The value is divided by 1000 above. For 12345 the number is 12.345, so the whole
                // part is 12 and the tenths digit is (int)(0.345 * 10) = 3. Decimals are
                // truncated, not rounded.
                float digits;
                int wholeDistance;

                if (Config.Imperial)
                {
                    digits = dist * Utils.KM_TO_MILES; // distance in miles
                    wholeDistance = (int)digits;
                }
                else
                {
                    digits = dist; // distance in km
                    wholeDistance = (int)digits;
                }

                // Distance
                DrawIntegerNumber(wholeDistance,
                                 hudElementPosition["distance"],
                                 displayAlpha,
                                 SMALL_DIGITS_SCALE);
                // The decimal point and the tenths digit are drawn smaller and offset from the
                // distance anchor, so they appear as a subscript.
                PointF decimalDistancePos = hudElementPosition["distance"];
                decimalDistancePos.X += 0.0025f;
                decimalDistancePos.Y += 0.0047f;
                DrawDigits(".",
                    decimalDistancePos,
                    displayAlpha,
                    SUBSCRIPT_DIGITS_SCALE);
                decimalDistancePos.X += 0.006f;
                DrawIntegerNumber((int)((digits - wholeDistance) * 10.0f),
                                    decimalDistancePos,
                                    displayAlpha,
                                    SUBSCRIPT_DIGITS_SCALE);
                new CustomSprite(texture["DistanceUnits"].FileName,
                                    new SizeF(0.006f * Screen.Width, 0.035f * Screen.Height),
                                    new PointF(hudElementPosition["distanceunits"].X * Screen.Width, hudElementPosition["distanceunits"].Y * Screen.Height),
                                    Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();

                // Cycling shows power and running shows pace in the same area. Any other sport
                // type draws neither.
                if (data.sport == DataTransceiver.SportType.SPORT_TYPE_CYCLING)
                {
                    // Power
                    DrawIntegerNumber(data.power,
                        hudElementPosition["power"],
                        displayAlpha);
                    new CustomSprite(texture["PowerUnits"].FileName,
                                        new SizeF(0.015f * Screen.Width, 0.02f * Screen.Height),
                                        new PointF(hudElementPosition["powerunits"].X * Screen.Width, hudElementPosition["powerunits"].Y * Screen.Height),
                                        Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                    // The ERG label is drawn only when DataTransceiver reports ERG mode as
                    // engaged.
                    if (DataTransceiver.ERGMode == DataTransceiver.ERGStatus.Engaged)
                        new CustomSprite(texture["ERGMode"].FileName,
                                            new SizeF(0.02f * Screen.Width, 0.013f * Screen.Height),
                                            new PointF(hudElementPosition["ergmode"].X * Screen.Width, hudElementPosition["ergmode"].Y * Screen.Height),
                                            Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                }
                else if (data.sport == DataTransceiver.SportType.SPORT_TYPE_RUNNING)
                {
                    // Pace (Time / 1km)
                    DrawTime(Utils.SpeedToPace(data.speed, Config.Imperial),
                        hudElementPosition["pace"],
                        displayAlpha);
                    new CustomSprite(texture["PaceUnits"].FileName,
                                        new SizeF(0.008f * Screen.Width, 0.04f * Screen.Height),
                                        new PointF(hudElementPosition["paceunits"].X * Screen.Width, hudElementPosition["paceunits"].Y * Screen.Height),
                                        Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                }

                // Second Stats
                // Speed
                float speedFactor = (Config.Imperial ? Utils.MPS_TO_MPH : Utils.MPS_TO_KMH);
                // Adding 0.5 before the int cast rounds a non-negative speed to the nearest whole
                // unit. For example, 27.6 becomes 28.
                DrawIntegerNumber((int) (data.speed * speedFactor + 0.5f),
                                    hudElementPosition["speed"],
                                    displayAlpha,
                                    SMALL_DIGITS_SCALE);
                new CustomSprite(texture["SpeedUnits"].FileName,
                                 new SizeF(0.006f * Screen.Width, 0.05f * Screen.Height),
                                 new PointF(hudElementPosition["speedunits"].X * Screen.Width, hudElementPosition["speedunits"].Y * Screen.Height),
                                 Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();

                // Cadence
                string actualCadenceIcon = "CadenceIcon";
                if (data.sport == DataTransceiver.SportType.SPORT_TYPE_RUNNING)
                    actualCadenceIcon = "RunCadenceIcon";

                new CustomSprite(texture[actualCadenceIcon].FileName,
                                 new SizeF(0.013f * Screen.Width, 0.02f * Screen.Height),
                                 new PointF(hudElementPosition["cadenceicon"].X * Screen.Width, hudElementPosition["cadenceicon"].Y * Screen.Height),
                                 Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                // A cadence of 255 is treated as no reading and shown as "--".
                if (data.cadence == 255)
                    DrawDigits("--",
                                hudElementPosition["cadence"],
                                displayAlpha, SMALL_DIGITS_SCALE);
                else
                    DrawIntegerNumber(data.cadence,
                                        hudElementPosition["cadence"],
                                        displayAlpha, SMALL_DIGITS_SCALE);

                // Heart Rate
                new CustomSprite(texture["HRIcon"].FileName,
                                 new SizeF(0.011f * Screen.Width, 0.017f * Screen.Height),
                                 new PointF(hudElementPosition["hricon"].X * Screen.Width, hudElementPosition["hricon"].Y * Screen.Height),
                                 Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                // Heart rate shows "--" when no heart-rate device is present or the value is 255.
                if (!Devices.DeviceInfo.IsPresentAny(Devices.DeviceFunctionType.HeartRate) || data.heartRate == 255)
                    DrawDigits("--", 
                                hudElementPosition["hr"],
                                displayAlpha, SMALL_DIGITS_SCALE);
                else
                    DrawIntegerNumber(data.heartRate,
                                        hudElementPosition["hr"],
                                        displayAlpha, SMALL_DIGITS_SCALE);

                // Third Stats
                // Gears (for cycling) & Climb
                if(data.sport == DataTransceiver.SportType.SPORT_TYPE_CYCLING)
                {
                    new CustomSprite(texture["GearsIcon"].FileName,
                         new SizeF(0.011f * Screen.Width, 0.017f * Screen.Height),
                         new PointF(hudElementPosition["gearsicon"].X * Screen.Width, hudElementPosition["gearsicon"].Y * Screen.Height),
                         Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                    if(DataTransceiver.IsUsingVirtualGears)
                    {
                        // gearIndex is zero-based, so index 0 is shown as gear 1.
                        DrawIntegerNumber(data.gearIndex+1,
                            hudElementPosition["gears"],
                            displayAlpha, SMALL_DIGITS_SCALE);
                    }
                    else
                    {
                        DrawDigits("--", 
                                   hudElementPosition["gears"], 
                                   displayAlpha, SMALL_DIGITS_SCALE);
                    }

                    if (data.autogear)
                        new CustomSprite(texture["Autogear"].FileName,
                        new SizeF(0.011f * Screen.Width, 0.01f * Screen.Height),
                        new PointF(hudElementPosition["autogear"].X * Screen.Width, hudElementPosition["autogear"].Y * Screen.Height),
                        Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();


                    // The brake and auto-gear icons appear only in cycling mode, and only while
                    // their flags are set.
                    if(data.braking)
                        new CustomSprite(texture["BrakeIcon"].FileName,
                                new SizeF(0.011f * Screen.Width, 0.017f * Screen.Height),
                                new PointF(hudElementPosition["brakeicon"].X * Screen.Width, hudElementPosition["brakeicon"].Y * Screen.Height),
                                Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                }
                new CustomSprite(texture["ClimbIcon"].FileName,
                                    new SizeF(0.011f * Screen.Width, 0.017f * Screen.Height),
                                    new PointF(hudElementPosition["climbicon"].X * Screen.Width, hudElementPosition["climbicon"].Y * Screen.Height),
                                    Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                // In imperial mode the climb is converted and rounded to whole feet. Otherwise the
                // stored integer is shown unchanged.
                DrawIntegerNumber(Config.Imperial ? (int)System.Math.Round(data.climb * Utils.MTS_TO_FEET) : data.climb,
                    hudElementPosition["climb"],
                    displayAlpha,SMALL_DIGITS_SCALE);

                // Elapsed Time
                DrawTime((long)(data.time / 1000f),
                        hudElementPosition["time"],
                        displayAlpha,
                        false,
                        SMALL_DIGITS_SCALE);

                // Each step of 0.0875 below a factor of 1.0 lights one more LED. A factor of 0.8
                // gives 0.2 / 0.0875 = 2.28, which truncates to 2 LEDs. A factor of 1.0 or above
                // gives zero or fewer, so no LEDs are lit.
                const float DRAFTING_STEP = (2.8f / 32.0f);

                int leds = (int)(-(data.draftingFactor - 1.0f) / DRAFTING_STEP);
                // At most 4 LEDs are drawn, spaced 0.007 of screen width apart starting from the
                // drafting anchor.
                if (leds > 4)
                    leds = 4;
                if (leds > 0)
                {
                    for (byte ldc = 0; ldc < leds; ldc++)
                    {
                        new CustomSprite(texture["DraftingLed"].FileName,
                                         new SizeF(0.0058f * Screen.Width, 0.01f * Screen.Height),                                         
                                         new PointF((hudElementPosition["drafting"].X + ldc * 0.007f) * Screen.Width, hudElementPosition["drafting"].Y * Screen.Height),
                                         Color.FromArgb((int)(displayAlpha * 255f), 255, 255, 255)).Draw();
                    }
                }
            }
            
        }


        #region HUD methods
        /// <summary>
        /// Setting the target to zero together with alpha means the next Show starts a fresh fade.
        /// Calling Hide while already hidden changes nothing.
        /// </summary>
        public static void Hide()
        {
            if (!hidden)
            {
                displayAlpha = 0.0f;
                displayAlphaMax = 0.0f;
                hidden = true;
            }
        }

        /// <summary>
        /// Only a hidden HUD is reset, so calling Show again while visible does not restart the
        /// fade-in.
        /// </summary>
        public static void Show()
        {
            if (hidden)
            {
                hidden = false;
                displayAlpha = 0.0f;
                displayAlphaMax = MAX_ALPHA;
            }
        }

        /// <summary>
        /// Per-frame values read by DrawDashboard. distance and time are divided by 1000 before
        /// display. speed is multiplied by a conversion factor. A value of 255 in cadence or
        /// heartRate means no reading.
        /// </summary>
        public class HUDData
        {
            public float distance;
            public long time;
            public float speed;
            public int power;
            public int cadence;
            public int heartRate;
            public float draftingFactor;
            public DataTransceiver.SportType sport;
            public byte gearIndex;
            public int climb;
            public bool braking;
            public bool autogear;
        }
        #endregion
    }
}
