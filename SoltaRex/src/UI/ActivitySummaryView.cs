/*
 * Builds and runs a full-screen summary of a finished activity. The constructor lays out a title
 * bar, three rows of statistics, a track map and OK/Discard buttons. The ActivityInfo setter fills
 * them from an Activity, or from random sample figures when given null. Update must be called
 * every frame while the view is visible: it swaps in the map and profile sprites made by the
 * setter, animates the workout completion bars toward their final values, and draws the panel with
 * its instructional-button strip. Accepting by button or Enter requests a screenshot and raises
 * OnActivityAccepted; discarding by button or Escape raises OnActivityDiscarded; both then close
 * the view.
 */
using BLE_Receiver;
using SoltaRex.Properties;
using GTA;
using GTA.Native;
using GTA.UI;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    /// <summary>
    /// The view holds one centered container. Every value the setter rewrites is kept as a field,
    /// so a new activity only changes captions, positions and enabled flags and never rebuilds the
    /// layout.
    /// </summary>
    internal class ActivitySummaryView : InteractiveContainerElement
    {
        /// <summary>
        /// Handlers receive the name and file path stored in the summary info. Both are null for
        /// the sample data built when ActivityInfo is set to null.
        /// </summary>
        public delegate void ActivityEvent(string activityName, string activityFile);

        /// <summary>
        /// Both events are raised before Close is called, so handlers run while the view is still
        /// open.
        /// </summary>
        public event ActivityEvent OnActivityAccepted;
        public event ActivityEvent OnActivityDiscarded;

        /// <summary>
        /// Scale for section titles, elevation lines and completion text. It sits between the 1f
        /// used for headline numbers and the 0.4f used for units.
        /// </summary>
        private const float DESCRIPTION_TEXT_SCALE = 0.5f;
        /// <summary>
        /// Amount added to a displayed completion value on each Update. At 0.02 a bar climbing to
        /// 0.8 takes about 40 frames.
        /// </summary>
        private const float PROGRESS_BAR_SPEED = 0.02f;

        /// <summary>
        /// Instructional-buttons scaleform. It is requested on the first ShowInstructionalButtons
        /// call; DrawInstructionalButton and the end of Update use it without a null check.
        /// </summary>
        private Scaleform _sc;
        private InteractiveContainerElement _mainPanel;
        /// <summary>
        /// The two third-row panels share one position. The setter enables exactly one of them,
        /// depending on whether the activity has a workout.
        /// </summary>
        private ContainerElement _thirdRowPanelNoWorkout;
        private ContainerElement _thirdRowPanelWithWorkout;
        private TextElement _activityDistance;
        private TextElement _activityDistanceUnits;
        private TextElement _activityElevationGain;
        private TextElement _activityElevationLoss;
        private TextElement _powerTitle;
        private TextElement _activityPower;
        private TextElement _activityPowerUnits;
        private TextElement _activitySpeed;
        private TextElement _activitySpeedUnits;
        private TextElement _activityCadence;
        private TextElement _activityCadenceUnits;
        private TextElement _activityNP;
        private TextElement _activityNPUnits;
        private TextElement _activityTSS;
        private TextElement _tssLabel;
        private TextElement _activityTSSUnits;
        private TextElement _activityCalories;
        private TextElement _activityCaloriesUnits;
        private TextElement _activityTime;
        private TextElement _thirdRowPanelTitle;
        private TextElement _workoutName;
        private TextElement _workoutPowerCompletion;
        private TextElement _workoutCadenceCompletion;
        private ProgressBar _workoutPowerBar;
        private ProgressBar _workoutCadenceBar;
        /// <summary>
        /// The setter replaces these two sprites with new objects built from generated images. The
        /// *ItemPosition fields record each sprite's index in its parent Items list, so Update can
        /// put the replacement in the same slot.
        /// </summary>
        private CustomSprite _trackMapSprite;
        private CustomSprite _profileSprite;
        /// <summary>
        /// Each icon pair (power/HR and speed/footpod) is placed at the same spot. The setter
        /// enables one icon of each pair according to the sport type.
        /// </summary>
        private CustomSprite _powerIcon1;
        private CustomSprite _hrIcon1;
        private CustomSprite _powerIcon2;
        private CustomSprite _hrIcon2;
        private CustomSprite _speedIcon;
        private CustomSprite _footpodIcon;
        /// <summary>
        /// Medals added when a completion animation settles. Null means no medal is shown yet for
        /// the current activity, and Update adds one only while the field is null.
        /// </summary>
        private Sprite _powerCompletionSprite;
        private Sprite _cadenceCompletionSprite;
        private ZoneWidget _activityPowerZones;
        private ZoneWidget _activityHRZones;
        private int _profileItemPosition;
        private int _trackMapItemPosition;
        /// <summary>
        /// Set by the ActivityInfo setter and cleared by Update after the swap, so the Items lists
        /// are only changed on the per-frame path.
        /// </summary>
        private bool _imagesChanged;
        private ActivitySummaryInfo _activityInfo;
        private Activity _activity;
        /// <summary>
        /// Values currently shown on the bars. They step toward the workout's compliance values and
        /// are reset to 0 for each newly assigned activity.
        /// </summary>
        private float _printedPowerCompletionValue;
        private float _printedCadenceCompletionValue;
        /// <summary>
        /// Size of every medal sprite that GetMedalSprite creates.
        /// </summary>
        private SizeF MEDAL_SIZE = new SizeF(32f, 32f);

        /// <summary>
        /// Read once by the constructor to build the title text. Changing it later leaves that
        /// element unchanged.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Read only inside the ActivityInfo setter, so set it before assigning an activity.
        /// Changing it afterwards has no effect until the next assignment.
        /// </summary>
        public bool ImperialUnits { get; set; }

        /// <summary>
        /// Write-only. Each assignment recomputes every caption, icon, zone widget and third-row
        /// panel. Null loads randomized sample figures and points the map at the default texture.
        /// </summary>
        public Activity ActivityInfo
        {
            set
            {
                _activity = value;
                string IMG_PATH_MAP;
                string IMG_PATH_PRF;
                string defaultMapImgPath = "Scripts/mod_textures/gtavsatmap_700x900.png";
                if (value != null)
                {
                    _activityInfo = new ActivitySummaryInfo(value);
                    // Image names come from the activity's local start time as yyyyMMdd_HHmmss, so
                    // each activity gets its own map and profile files in the user activities
                    // folder.
                    IMG_PATH_MAP = Config.UserActivitiesPath + "SoltaRex_" + value.StartDateLocal.ToString("yyyyMMdd_HHmmss") + "_ride_map.png";
                    IMG_PATH_PRF = Config.UserActivitiesPath + "SoltaRex_" + value.StartDateLocal.ToString("yyyyMMdd_HHmmss") + "_ride_prf.png";
                }
                else
                {
                    // With no activity the sample info has no file. The decoding step below is
                    // skipped, the map path is the default texture, and the profile path is empty.
                    _activityInfo = new ActivitySummaryInfo();
                    IMG_PATH_MAP = defaultMapImgPath;
                    IMG_PATH_PRF = "";
                }

                // Decoding happens only when the summary has a file path. GenerateImages is called
                // with the default map path and the two target paths, and only after the decoder
                // reports Ready.
                if (_activityInfo.ActivityFile != null)
                {
                    FitActivityDecoder fitDecoder = new FitActivityDecoder();
                    fitDecoder.LoadFile(_activityInfo.ActivityFile);
                    if (fitDecoder.Ready)
                    {
                        fitDecoder.GenerateImages(defaultMapImgPath, IMG_PATH_MAP, IMG_PATH_PRF);
                    }
                }
                // A new sprite is built only if its image file exists, keeping the size and
                // position of the sprite it replaces; otherwise the previous sprite stays. The new
                // object is not yet in any Items list, so _imagesChanged tells Update to swap it
                // in.
                if (File.Exists(IMG_PATH_MAP))
                {
                    _trackMapSprite = new CustomSprite(IMG_PATH_MAP, _trackMapSprite.Size, _trackMapSprite.Position);
                }
                if (File.Exists(IMG_PATH_PRF))
                {
                    _profileSprite = new CustomSprite(IMG_PATH_PRF, _profileSprite.Size, _profileSprite.Position);
                }
                _imagesChanged = true;

                // TotalDistance is already in km (see ActivitySummaryInfo). 42.195 prints as 42.2
                // in metric; imperial multiplies by Utils.KM_TO_MILES before the one-decimal
                // format.
                float units_mult = ImperialUnits ? Utils.KM_TO_MILES : 1f;
                float distance = _activityInfo.TotalDistance * units_mult;
                string distUnits = ImperialUnits ? "Mi" : "km";
                string speedUnits = ImperialUnits ? "Mph" : "kph";
                _activityDistance.Caption = string.Format("{0:F1}", distance);
                _activityDistanceUnits.Caption = distUnits;
                // The units text starts at the number's right edge: its X is the number's X plus
                // the number element's width. The same pattern is used for every value/units pair
                // below.
                _activityDistanceUnits.Position = new PointF(_activityDistance.Position.X + _activityDistance.Width, _activityDistanceUnits.Position.Y);

                units_mult = ImperialUnits ? Utils.MTS_TO_FEET : 1f;
                // Metric prints the stored whole metres. Imperial multiplies by Utils.MTS_TO_FEET
                // and the int cast truncates toward zero.
                int v = ImperialUnits ? (int)(_activityInfo.ElevationGain * units_mult) : _activityInfo.ElevationGain;
                string eleUnits = ImperialUnits ? "ft" : "m";
                _activityElevationGain.Caption = Utils.Format(Strings.ElevationGainParams, v, eleUnits);
                v = ImperialUnits ? (int)(_activityInfo.ElevationLoss * units_mult) : _activityInfo.ElevationLoss;
                _activityElevationLoss.Caption = Utils.Format(Strings.ElevationLossParams, v, eleUnits);

                // Cycling shows power figures, TSS and power zones. Every other sport type reuses
                // the same elements for heart rate, pace and HR zones, so each branch must set
                // every shared caption, icon flag and widget visibility.
                if (_activityInfo.SportType == DataTransceiver.SportType.SPORT_TYPE_CYCLING)
                {
                    _powerTitle.Caption = Utils.Format(Strings.Power);
                    _powerIcon1.Enabled = true;
                    _powerIcon2.Enabled = true;
                    _hrIcon1.Enabled = false;
                    _hrIcon2.Enabled = false;
                    _speedIcon.Enabled = true;
                    _footpodIcon.Enabled = false;
                    // The HR icon is moved to follow the width of the retitled header.
                    _hrIcon2.Position = new PointF(_powerTitle.Position.X + _powerTitle.Width, _hrIcon2.Position.Y);
                    _activityPower.Caption = string.Format("{0}", _activityInfo.AveragePower);
                    _activityPowerUnits.Position = new PointF(_activityPower.Position.X + _activityPower.Width, _activityPowerUnits.Position.Y);
                    _activityPowerUnits.Caption = Utils.Format(Strings.AveragePower);
                    _activityNP.Caption = string.Format("{0}", _activityInfo.NormPower);
                    _activityNPUnits.Position = new PointF(_activityNP.Position.X + _activityNP.Width, _activityNPUnits.Position.Y);
                    _activityNPUnits.Caption = Utils.Format(Strings.NormalizedPower);
                    _activityTSS.Caption = string.Format("{0}", _activityInfo.TSS);
                    // The units Y is computed from the number's Y (+21 here for one line, +6 in
                    // the other branch for the two-line pace units), so repeated assignments do
                    // not drift.
                    _activityTSSUnits.Position = new PointF(_activityTSS.Position.X + _activityTSS.Width, _activityTSS.Position.Y + 21);
                    _activityTSSUnits.Caption = "TSS";
                    _tssLabel.Caption = Utils.Format(Strings.StressScore);
                    _activityPowerZones.ZoneTimes = _activityInfo.PowerZoneTimes;
                    _activityPowerZones.Visible = true;
                    _activityHRZones.Visible = false;
                }
                else
                {
                    _powerTitle.Caption = Utils.Format(Strings.HeartRate);
                    _powerIcon1.Enabled = false;
                    _powerIcon2.Enabled = false;
                    _hrIcon1.Enabled = true;
                    _hrIcon2.Enabled = true;
                    _speedIcon.Enabled = false;
                    _footpodIcon.Enabled = true;
                    _hrIcon2.Position = new PointF(_powerTitle.Position.X + _powerTitle.Width, _hrIcon2.Position.Y);
                    // A heart rate of exactly 255 is printed as "--" instead of a number, both
                    // here and for the maximum below.
                    _activityPower.Caption = _activityInfo.AverageHeartRate == 255 ? "--" : string.Format("{0}", _activityInfo.AverageHeartRate);
                    _activityPowerUnits.Position = new PointF(_activityPower.Position.X + _activityPower.Width, _activityPowerUnits.Position.Y);
                    _activityPowerUnits.Caption = Utils.Format(Strings.AverageHeartrate);
                    _activityNP.Caption = _activityInfo.MaxHeartRate == 255 ? "--" : string.Format("{0}", _activityInfo.MaxHeartRate);
                    _activityNPUnits.Position = new PointF(_activityNP.Position.X + _activityNP.Width, _activityNPUnits.Position.Y);
                    _activityNPUnits.Caption = Utils.Format(Strings.MaxHeartrate);
                    // The SpeedToPace result is treated as seconds per mile or km and printed as
                    // m:ss, so 330 prints 5:30.
                    TimeSpan pace = TimeSpan.FromSeconds(Utils.SpeedToPace(_activityInfo.AverageSpeed_ms, ImperialUnits));
                    _activityTSS.Caption = pace.ToString(@"m\:ss");
                    _activityTSSUnits.Position = new PointF(_activityTSS.Position.X + _activityTSS.Width, _activityTSS.Position.Y + 6);
                    _activityTSSUnits.Caption = ImperialUnits ? "min\nMi" : "min\nKm";
                    _tssLabel.Caption = Utils.Format(Strings.Pace);
                    _activityHRZones.ZoneTimes = _activityInfo.HRZoneTimes;
                    _activityHRZones.Visible = true;
                    _activityPowerZones.Visible = false;
                }

                // TotalMovingTime is in seconds, so 3725 prints 01:02:05.
                TimeSpan time = TimeSpan.FromSeconds(_activityInfo.TotalMovingTime);
                _activityTime.Caption = time.ToString(@"hh\:mm\:ss");
                _activityCalories.Caption = string.Format("{0}", _activityInfo.Calories);
                _activityCaloriesUnits.Position = new PointF(_activityCalories.Position.X + _activityCalories.Width, _activityCaloriesUnits.Position.Y);

                // Speed is stored in m/s. It is converted with MPS_TO_MPH or MPS_TO_KMH and
                // rounded to a whole number before printing.
                units_mult = ImperialUnits ? Utils.MPS_TO_MPH : Utils.MPS_TO_KMH;
                _activitySpeed.Caption = string.Format("{0}", Math.Round(_activityInfo.AverageSpeed_ms * units_mult));
                _activitySpeedUnits.Caption = speedUnits;
                _activitySpeedUnits.Position = new PointF(_activitySpeed.Position.X + _activitySpeed.Width, _activitySpeedUnits.Position.Y);
                _activityCadence.Caption = string.Format("{0}", _activityInfo.AverageCadence);
                _activityCadenceUnits.Position = new PointF(_activityCadence.Position.X + _activityCadence.Width, _activityCadenceUnits.Position.Y);

                // For a workout, the shown values restart from 0 and any medals from an earlier
                // activity are removed. Update then replays the bar animation and adds fresh
                // medals for this activity.
                if (_activity != null && _activity.Workout != null)
                {
                    _thirdRowPanelTitle.Caption = Utils.Format(Strings.WorkoutCompletion);
                    _thirdRowPanelNoWorkout.Enabled = false;
                    _thirdRowPanelWithWorkout.Enabled = true;
                    _printedPowerCompletionValue = 0;
                    _printedCadenceCompletionValue = 0;
                    _workoutName.Caption = _activity.Workout.Name;
                    if (_powerCompletionSprite != null)
                    {
                        _thirdRowPanelWithWorkout.Items.Remove(_powerCompletionSprite);
                        _powerCompletionSprite = null;
                    }
                    if (_cadenceCompletionSprite != null)
                    {
                        _thirdRowPanelWithWorkout.Items.Remove(_cadenceCompletionSprite);
                        _cadenceCompletionSprite = null;
                    }
                }
                else
                {
                    // Without a workout the shared row-3 title is blanked, and the elevation and
                    // profile panel is shown instead.
                    _thirdRowPanelTitle.Caption = "";
                    _thirdRowPanelNoWorkout.Enabled = true;
                    _thirdRowPanelWithWorkout.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Showing starts the MinigameTransitionIn screen effect and hiding stops it. The base
        /// visibility is set first in both cases.
        /// </summary>
        public override bool Visible
        {
            get => base.Visible;
            set
            {
                base.Visible = value;
                if (value)
                {
                    GTA.UI.Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                }
                else
                {
                    GTA.UI.Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
                }
            }
        }

        /// <summary>
        /// scale is the fraction of the view's own Size given to the centered main container. For
        /// example, (0.6, 0.7) on a 1280x720 view gives a 768x504 box centered at 640,360. Value
        /// elements are created with empty captions and filled only when ActivityInfo is assigned.
        /// </summary>
        public ActivitySummaryView(string title, SizeF scale)
        {
            Title = title;
            Centered = true;

            InteractiveContainerElement mainContainer = new InteractiveContainerElement();
            mainContainer.Position = new PointF(Size.Width * 0.5f, Size.Height * 0.5f);
            mainContainer.Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height);
            mainContainer.Centered = true;

            SizeF titleSize = new SizeF(mainContainer.Size.Width, Configuration.TitleHeight);
            // The main panel fills the container below the title bar, so its height is the
            // container height minus TitleHeight, and it starts at y = TitleHeight.
            SizeF mainPanelSize = new SizeF(mainContainer.Size.Width, mainContainer.Size.Height - Configuration.TitleHeight);
            PointF mainPanelPosition = new PointF(0, Configuration.TitleHeight);

            var titlePanel = new InteractiveContainerElement(PointF.Empty, titleSize, Configuration.TitleBkgColor);
            titlePanel.Centered = false;

            // The logo is 70% of the title-bar height, and its width is 1.32 times that height.
            // The y offset centers it vertically in the bar.
            SizeF logoSize = new SizeF(titleSize.Height * 1.32f * 0.7f, titleSize.Height * 0.7f);
            var logoImage = new CustomSprite("Scripts\\mod_textures\\gtbikevlogo.png", logoSize,
                new PointF(Configuration.TitleMargin.Width, (titlePanel.Size.Height - logoSize.Height) / 2));
            titlePanel.Items.Add(logoImage);

            var titleText = new TextElement(Title, new PointF(logoImage.Position.X + logoImage.Size.Width +
                Configuration.TitleMargin.Width, titlePanel.Position.Y + Configuration.TitleMargin.Height), 1f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            titlePanel.Items.Add(titleText);

            _mainPanel = new InteractiveContainerElement(mainPanelPosition, mainPanelSize, Configuration.MainPanelBkgColor);
            _mainPanel.Centered = false;

            // Row 1 stacks a value, units and label line at offsets 0, +21 and +35 below 5% of the
            // panel height. Its columns sit at fixed fractions of the panel width (5%, 18%, 34%,
            // 49%).
            float row1pos = _mainPanel.Size.Height * 0.05f;
            float row1inc = row1pos + 21;
            float row1inc2 = row1pos + 35;
            float smallFontSize = 0.4f;

            /* BEGIN First row */
            _activityDistance = new TextElement("", new PointF(_mainPanel.Size.Width * 0.05f, row1pos), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityDistance);

            _activityDistanceUnits = new TextElement("", new PointF(_mainPanel.Size.Width * 0.05f, row1inc), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityDistanceUnits);

            TextElement dLabel = new TextElement(Utils.Format(Strings.Distance), new PointF(_mainPanel.Size.Width * 0.05f, row1inc2), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(dLabel);

            _activityTime = new TextElement("", new PointF(_mainPanel.Size.Width * 0.18f, row1pos), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityTime);

            TextElement tLabel = new TextElement(Utils.Format(Strings.MovingTime), new PointF(_mainPanel.Size.Width * 0.18f, row1inc2), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(tLabel);

            _activityCalories = new TextElement("", new PointF(_mainPanel.Size.Width * 0.34f, row1pos), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityCalories);

            _activityCaloriesUnits = new TextElement("Kcal", new PointF(_mainPanel.Size.Width * 0.34f, row1inc), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityCaloriesUnits);

            TextElement cLabel = new TextElement(Utils.Format(Strings.CaloriesBurned), new PointF(_mainPanel.Size.Width * 0.34f, row1inc2), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(cLabel);

            _activityTSS = new TextElement("", new PointF(_mainPanel.Size.Width * 0.49f, row1pos), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityTSS);

            // This column is relabelled by the setter: TSS for cycling, pace in min per Mi or Km
            // for other sports.
            _activityTSSUnits = new TextElement("TSS", new PointF(_mainPanel.Size.Width * 0.49f, row1inc), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_activityTSSUnits);

            _tssLabel = new TextElement(Utils.Format(Strings.StressScore), new PointF(_mainPanel.Size.Width * 0.49f, row1inc2), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_tssLabel);
            /* END First row */

            /* BEGIN Second row */
            float row2pos = _mainPanel.Size.Height * 0.21f;
            // Row 2 starts at 21% of the panel height. Its boxes begin 22 below the section
            // titles, and each 15-pixel icon sits 2 above that line, right after its title text.
            float row2inc = row2pos + 22;
            float descSize = DESCRIPTION_TEXT_SCALE;
            TextElement powerZoneText = new TextElement(Utils.Format(Strings.TimeInZone), new PointF(_mainPanel.Size.Width * 0.05f, row2pos), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(powerZoneText);

            int sz = 15;
            _powerIcon1 = new CustomSprite("Scripts\\mod_textures\\cps-icon.png", new SizeF(sz, sz), new PointF(powerZoneText.Position.X + powerZoneText.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _hrIcon1 = new CustomSprite("Scripts\\mod_textures\\hr-icon.png", new SizeF(sz, sz), new PointF(powerZoneText.Position.X + powerZoneText.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _mainPanel.Items.Add(_powerIcon1);
            _mainPanel.Items.Add(_hrIcon1);
            // The HR icon starts disabled; the setter toggles it together with the power icon.
            _hrIcon1.Enabled = false;

            SizeF zoneSize = new SizeF(210, 100);
            // The power widget gets 6 zones and the HR widget 5, matching the lengths of the
            // sample zone arrays. Both widgets share one position, and only one is Visible at a
            // time.
            _activityPowerZones = new ZoneWidget(6, new PointF(_mainPanel.Size.Width * 0.05f + (zoneSize.Width / 2f), row2inc + (zoneSize.Height / 2f)), zoneSize, Configuration.WidgetBkgColor);
            _activityHRZones = new ZoneWidget(5, new PointF(_mainPanel.Size.Width * 0.05f + (zoneSize.Width / 2f), row2inc + (zoneSize.Height / 2f)), zoneSize, Configuration.WidgetBkgColor);
            _mainPanel.Items.Add(_activityPowerZones);
            _mainPanel.Items.Add(_activityHRZones);
            _activityHRZones.Visible = false;

            _powerTitle = new TextElement(Utils.Format(Strings.Power), new PointF(_mainPanel.Size.Width * 0.33f, row2pos), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_powerTitle);

            // The power and speed/cadence boxes are a fixed 90x100 whatever the panel size, and
            // the text inside them is positioned relative to the box.
            ContainerElement powerPanel = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.33f, row2inc), new SizeF(90, 100), Configuration.WidgetBkgColor);
            _mainPanel.Items.Add(powerPanel);

            _powerIcon2 = new CustomSprite("Scripts\\mod_textures\\cps-icon.png", new SizeF(sz, sz), new PointF(_powerTitle.Position.X + _powerTitle.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _hrIcon2 = new CustomSprite("Scripts\\mod_textures\\hr-icon.png", new SizeF(sz, sz), new PointF(_powerTitle.Position.X + _powerTitle.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _mainPanel.Items.Add(_powerIcon2);
            _mainPanel.Items.Add(_hrIcon2);
            _hrIcon2.Enabled = false;

            _activityPower = new TextElement("", new PointF(powerPanel.Size.Width * 0.18f, powerPanel.Size.Height * 0.06f), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            powerPanel.Items.Add(_activityPower);

            // The units lines inside the boxes start 6 below their number's Y. The setter moves
            // them to the right of the number once its caption is known.
            _activityPowerUnits = new TextElement(Utils.Format(Strings.AveragePower), new PointF(powerPanel.Size.Width * 0.18f, _activityPower.Position.Y + 6), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            powerPanel.Items.Add(_activityPowerUnits);

            _activityNP = new TextElement("", new PointF(powerPanel.Size.Width * 0.18f, powerPanel.Size.Height * 0.5f), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            powerPanel.Items.Add(_activityNP);

            _activityNPUnits = new TextElement(Utils.Format(Strings.NormalizedPower), new PointF(powerPanel.Size.Width * 0.18f, _activityNP.Position.Y + 6), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            powerPanel.Items.Add(_activityNPUnits);

            TextElement speedCadTitle = new TextElement(Utils.Format(Strings.SpeedCadence), new PointF(_mainPanel.Size.Width * 0.455f, row2pos), descSize * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(speedCadTitle);

            ContainerElement spdCadPanel = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.455f, row2inc), new SizeF(90, 100), Configuration.WidgetBkgColor);
            _mainPanel.Items.Add(spdCadPanel);

            _speedIcon = new CustomSprite("Scripts\\mod_textures\\spd-icon.png", new SizeF(sz, sz), new PointF(speedCadTitle.Position.X + speedCadTitle.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _footpodIcon = new CustomSprite("Scripts\\mod_textures\\fpod-icon.png", new SizeF(sz, sz), new PointF(speedCadTitle.Position.X + speedCadTitle.Width, row2inc - sz - 2), Color.FromArgb(255, 255, 255, 255));
            _mainPanel.Items.Add(_speedIcon);
            _mainPanel.Items.Add(_footpodIcon);
            _footpodIcon.Enabled = false;

            _activitySpeed = new TextElement("", new PointF(spdCadPanel.Size.Width * 0.1f, spdCadPanel.Size.Height * 0.06f), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            spdCadPanel.Items.Add(_activitySpeed);

            _activitySpeedUnits = new TextElement("", new PointF(powerPanel.Size.Width * 0.1f, _activitySpeed.Position.Y + 21), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            spdCadPanel.Items.Add(_activitySpeedUnits);

            _activityCadence = new TextElement("", new PointF(spdCadPanel.Size.Width * 0.1f, spdCadPanel.Size.Height * 0.5f), 1f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            spdCadPanel.Items.Add(_activityCadence);

            _activityCadenceUnits = new TextElement(Utils.Format(Strings.Rpm), new PointF(powerPanel.Size.Width * 0.1f, _activityCadence.Position.Y + 21), smallFontSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            spdCadPanel.Items.Add(_activityCadenceUnits);
            /* END Second row */

            /* BEGIN Third row */
            float row3pos = _mainPanel.Size.Height * 0.545f;
            // Row 3 sits at 54.5% of the panel height. The no-workout panel holds the gain and
            // loss captions on its top line (loss at half width) and the profile image at y 22
            // over a background box of the same size.
            _thirdRowPanelNoWorkout = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.05f, row3pos), new SizeF(400, 100), Color.Transparent);

            _activityElevationGain = new TextElement("", PointF.Empty, descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelNoWorkout.Items.Add(_activityElevationGain);

            _activityElevationLoss = new TextElement("", new PointF(_thirdRowPanelNoWorkout.Size.Width * 0.5f, 0), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelNoWorkout.Items.Add(_activityElevationLoss);

            ContainerElement noProfilePanel = new ContainerElement(new PointF(0, 22), new SizeF(400, 80), Configuration.WidgetBkgColor);
            _thirdRowPanelNoWorkout.Items.Add(noProfilePanel);

            _profileSprite = new CustomSprite("Scripts\\mod_textures\\noprofile_400x100.png", new SizeF(400, 80), new PointF(0, 22));
            _thirdRowPanelNoWorkout.Items.Add(_profileSprite);
            // The index is recorded right after the add so Update can replace this slot. Adding or
            // removing earlier items in this panel would shift it.
            _profileItemPosition = _thirdRowPanelNoWorkout.Items.IndexOf(_profileSprite);
            _mainPanel.Items.Add(_thirdRowPanelNoWorkout);

            // Row 3 with workout
            _thirdRowPanelTitle = new TextElement(Utils.Format(Strings.WorkoutCompletion), new PointF(_mainPanel.Size.Width * 0.05f, row3pos - 24), descSize * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_thirdRowPanelTitle);

            _thirdRowPanelWithWorkout = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.05f, row3pos), new SizeF(400, 100), Configuration.WidgetBkgColor);
            _workoutName = new TextElement("", new PointF(4, 0), 0.4f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelWithWorkout.Items.Add(_workoutName);

            TextElement completionPower = new TextElement(Utils.Format(Strings.Power), new PointF(4, 30), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelWithWorkout.Items.Add(completionPower);

            // Update overwrites these progress values with the animated completion values while a
            // workout is present.
            _workoutPowerBar = new ProgressBar(new PointF(100, 32), new SizeF(200, 20));
            _workoutPowerBar.BackgroundColor = Color.FromArgb(255, 100, 100, 100);
            _workoutPowerBar.ForegroundColor = Color.FromArgb(255, 100, 160, 0);
            _workoutPowerBar.Progress = 0.5f;
            _thirdRowPanelWithWorkout.Items.Add(_workoutPowerBar);

            _workoutPowerCompletion = new TextElement("", new PointF(320, 30), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelWithWorkout.Items.Add(_workoutPowerCompletion);

            TextElement completionCadence = new TextElement(Utils.Format(Strings.Cadence), new PointF(4, 60), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelWithWorkout.Items.Add(completionCadence);

            _workoutCadenceBar = new ProgressBar(new PointF(100, 62), new SizeF(200, 20));
            _workoutCadenceBar.BackgroundColor = Color.FromArgb(255, 100, 100, 100);
            _workoutCadenceBar.ForegroundColor = Color.FromArgb(255, 100, 160, 0);
            _workoutCadenceBar.Progress = 0.3f;
            _thirdRowPanelWithWorkout.Items.Add(_workoutCadenceBar);

            _workoutCadenceCompletion = new TextElement("", new PointF(320, 60), descSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _thirdRowPanelWithWorkout.Items.Add(_workoutCadenceCompletion);

            _mainPanel.Items.Add(_thirdRowPanelWithWorkout);

            // The map starts with the grey texture. The setter may replace the sprite object, and
            // _trackMapItemPosition lets Update put the replacement at this index in _mainPanel.
            _trackMapSprite = new CustomSprite("Scripts\\mod_textures\\gtavsatmap_700x900_grey.png", new SizeF(280, 360), new PointF(_mainPanel.Size.Width * 0.6f, row1pos));
            _mainPanel.Items.Add(_trackMapSprite);
            _trackMapItemPosition = _mainPanel.Items.IndexOf(_trackMapSprite);

            // The OK and Discard buttons sit on the bottom edge of the main panel, at 26.5% and
            // 73.5% of its width.
            Button okButton = new Button(new PointF(_mainPanel.Size.Width * 0.265f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize, Utils.Format(Strings.OKButton), Configuration.ButtonColor);
            okButton.HoverColor = Configuration.HoveringColor;
            okButton.TextColor = Color.Black;
            okButton.HoverTextColor = Color.White;
            okButton.UpdateColors(false);
            _mainPanel.Items.Add(okButton);

            Button discardButton = new Button(new PointF(_mainPanel.Size.Width * 0.735f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize, Utils.Format(Strings.DiscardButton), Color.Gray);
            discardButton.HoverColor = Configuration.HoveringColor;
            discardButton.TextColor = Color.Black;
            discardButton.HoverTextColor = Color.White;
            discardButton.UpdateColors(false);
            _mainPanel.Items.Add(discardButton);

            mainContainer.Items.Add(titlePanel);
            mainContainer.Items.Add(_mainPanel);
            // The view's own Items hold only mainContainer; the title bar and main panel are its
            // children.
            Items.Add(mainContainer);

            // Events

            okButton.OnRelease += OKButton_OnRelease;
            discardButton.OnRelease += DiscardButton_OnRelease;

            // Enter and Escape mirror the OK and Discard buttons through MainPanel_OnKeyPress. A
            // close request is answered by calling Close.
            OnKeyPressed += MainPanel_OnKeyPress;
            OnClose += (o, e) =>
            {
                Close();
            };

            // The map and profile sprites are already in their Items lists, so no swap is pending
            // until an activity is assigned.
            _imagesChanged = false;
        }

        /// <summary>
        /// The screenshot is requested before the event is raised and before Close. With no
        /// activity the screenshot is skipped, but the event still fires with the sample info's
        /// null name and file.
        /// </summary>
        private void OKButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            _activity?.ScreenShot(Config.ScreenshotXOffset, 0, "S");
            OnActivityAccepted?.Invoke(_activityInfo.ActivityName, _activityInfo.ActivityFile);
            Close();
        }

        /// <summary>
        /// Discard raises its event without a screenshot, then closes.
        /// </summary>
        private void DiscardButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            OnActivityDiscarded?.Invoke(_activityInfo.ActivityName, _activityInfo.ActivityFile);
            Close();
        }

        /// <summary>
        /// Keyboard counterpart of the two buttons: Enter accepts and Escape discards. Other keys
        /// do nothing here.
        /// </summary>
        private void MainPanel_OnKeyPress(InteractiveContainerElement element, Keys keyPressed)
        {
            if (keyPressed == Keys.Enter)
            {
                _activity?.ScreenShot(Config.ScreenshotXOffset, 0, "S");
                OnActivityAccepted?.Invoke(_activityInfo.ActivityName, _activityInfo.ActivityFile);
                Close();
            }
            else if (keyPressed == Keys.Escape)
            {
                OnActivityDiscarded?.Invoke(_activityInfo.ActivityName, _activityInfo.ActivityFile);
                Close();
            }
        }

        /// <summary>
        /// The thresholds are strict: 0.9 gives gold, exactly 0.85 gives silver, 0.6 gives bronze,
        /// and 0.5 or below gives the common medal.
        /// </summary>
        private Sprite GetMedalSprite(float completion, PointF position)
        {
            if (completion > 0.85f)
            {
                return new Sprite("mpmissionend", "goldmedal", MEDAL_SIZE, position);
            }
            if (completion > 0.65f)
            {
                return new Sprite("mpmissionend", "silvermedal", MEDAL_SIZE, position);
            }
            if (completion > 0.5f)
            {
                return new Sprite("mpmissionend", "bronzemedal", MEDAL_SIZE, position);
            }
            return new Sprite("commonmenu", "common_medal", MEDAL_SIZE, position);
        }

        /// <summary>
        /// The movie is requested once and then rebuilt on every call. The calls clear it, turn off
        /// mouse buttons, create a container, then fill slots 0 and 1, each with a button string
        /// from a native call and a localized label. Update calls this each frame before drawing.
        /// </summary>
        public void ShowInstructionalButtons()
        {
            if (_sc == null)
            {
                _sc = GTA.Scaleform.RequestMovie("instructional_buttons");
            }
            _sc.CallFunction("CLEAR_ALL");
            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
            _sc.CallFunction("CREATE_CONTAINER");
            _sc.CallFunction("SET_DATA_SLOT", 0, Function.Call<string>((Hash)0x0499D7B09FC9B407, 2, 176, 0), Game.GetLocalizedString("HUD_INPUT2"));
            _sc.CallFunction("SET_DATA_SLOT", 1, Function.Call<string>((Hash)0x0499D7B09FC9B407, 2, 177, 0), Game.GetLocalizedString("HUD_INPUT3"));
        }

        /// <summary>
        /// Fills one more slot. It needs _sc to exist, so ShowInstructionalButtons must have run
        /// first, and the next ShowInstructionalButtons call clears the slot again.
        /// </summary>
        public void DrawInstructionalButton(int slot, GTA.Control control, string text)
        {
            _sc.CallFunction("SET_DATA_SLOT", slot, Function.Call<string>((Hash)0x0499D7B09FC9B407, 2, (int)control, 0), text);
        }

        /// <summary>
        /// Per-frame driver. It returns at once while the view is hidden, so no swap, animation or
        /// drawing happens then.
        /// </summary>
        public void Update()
        {
            if (!Visible) return;

            // RemoveAt followed by Insert at the recorded index puts the sprite built by the
            // setter into the live list at the same slot, keeping the draw order.
            if (_imagesChanged)
            {
                _mainPanel.Items.RemoveAt(_trackMapItemPosition);
                _mainPanel.Items.Insert(_trackMapItemPosition, _trackMapSprite);

                _thirdRowPanelNoWorkout.Items.RemoveAt(_profileItemPosition);
                _thirdRowPanelNoWorkout.Items.Insert(_profileItemPosition, _profileSprite);
                _imagesChanged = false;
            }

            // Worked case: with compliance 0.73, the shown value climbs 0.02 per frame to about
            // 0.74. The else branch then snaps it to 0.73 and adds a silver medal at (360,28)
            // once, and the caption prints 73%. A compliance of 0 goes straight to the else branch
            // and gets the common medal.
            if (_activity != null && _activity.Workout != null)
            {
                if (_activity.Workout.PowerCompliance > _printedPowerCompletionValue)
                {
                    _printedPowerCompletionValue += PROGRESS_BAR_SPEED;
                }
                else
                {
                    _printedPowerCompletionValue = _activity.Workout.PowerCompliance;
                    if (_powerCompletionSprite == null)
                    {
                        _powerCompletionSprite = GetMedalSprite(_printedPowerCompletionValue, new PointF(360, 28));
                        _thirdRowPanelWithWorkout.Items.Add(_powerCompletionSprite);
                    }
                }
                _workoutPowerBar.Progress = _printedPowerCompletionValue;
                _workoutPowerCompletion.Caption = string.Format("{0:F0}%", _printedPowerCompletionValue * 100);

                // Cadence follows the same steps with its own value, bar, caption and medal,
                // placed at (360,58).
                if (_activity.Workout.CadenceCompliance > _printedCadenceCompletionValue)
                {
                    _printedCadenceCompletionValue += PROGRESS_BAR_SPEED;
                }
                else
                {
                    _printedCadenceCompletionValue = _activity.Workout.CadenceCompliance;
                    if (_cadenceCompletionSprite == null)
                    {
                        _cadenceCompletionSprite = GetMedalSprite(_printedCadenceCompletionValue, new PointF(360, 58));
                        _thirdRowPanelWithWorkout.Items.Add(_cadenceCompletionSprite);
                    }
                }
                _workoutCadenceBar.Progress = _printedCadenceCompletionValue;
                _workoutCadenceCompletion.Caption = string.Format("{0:F0}%", _printedCadenceCompletionValue * 100);
            }

            // The instructional slots are rebuilt every frame before the panel is drawn.
            ShowInstructionalButtons();

            // These calls act only for the current frame, so they repeat on every Update. The HUD
            // is hidden, mouse and controls are processed, the view is drawn, then attack is
            // disabled while the cursor controls stay enabled.
            GTA.Native.Function.Call(GTA.Native.Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)0xAAE7CE1D63167423));
            ProcessMouse();
            ProcessControls();
            Draw();
            
            GTA.Game.DisableControlThisFrame(GTA.Control.Attack);
            GTA.Game.EnableControlThisFrame(GTA.Control.CursorX);
            GTA.Game.EnableControlThisFrame(GTA.Control.CursorY);
            GTA.Game.EnableControlThisFrame(GTA.Control.CursorCancel);
            GTA.Game.EnableControlThisFrame(GTA.Control.CursorAccept);

            // The instructional strip is drawn and rendered after the panel on each frame.
            _sc.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);

            _sc.Render2D();
        }

        /// <summary>
        /// Flat snapshot of the figures the view prints, already in display units: km, whole
        /// metres, seconds, m/s, and whole cadence and heart-rate values.
        /// </summary>
        private class ActivitySummaryInfo
        {
            public string ActivityName;
            public string ActivityFile;

            public float TotalDistance;
            public int ElevationGain;
            public int ElevationLoss;
            public int AveragePower;
            public int NormPower;
            public int TSS;
            public int TotalMovingTime;
            public int Calories;
            public float AverageSpeed_ms;
            public int AverageCadence;
            public int AverageHeartRate;
            public int MaxHeartRate;
            public int[] PowerZoneTimes;
            public int[] HRZoneTimes;
            public DataTransceiver.SportType SportType;

            /// <summary>
            /// Random.Next upper bounds are exclusive, so distance falls in 50.2 to 149.2 km and
            /// max heart rate is at least the average and below 200. The name and file stay null,
            /// which makes the setter skip decoding.
            /// </summary>
            public ActivitySummaryInfo()      // Dummy info for debugging purposes
            {
                Random r = new Random();
                TotalDistance = r.Next(50, 150) + 0.2f;
                ElevationGain = r.Next(250, 1500);
                ElevationLoss = r.Next(250, 1500);
                AveragePower = r.Next(50, 500);
                NormPower = r.Next(50, 500);
                TSS = r.Next(0, 200);
                TotalMovingTime = r.Next(1500, 5000);
                Calories = r.Next(50, 1500);
                AverageSpeed_ms = r.Next(3, 30);
                AverageCadence = r.Next(50, 90);
                AverageHeartRate = r.Next(100, 170);
                MaxHeartRate = r.Next(AverageHeartRate, 200);
                // Six power and five HR zone entries, matching the zone counts of the two
                // ZoneWidgets.
                PowerZoneTimes = new int[] { 14, 18, 25, 39, 20, 8 };
                HRZoneTimes = new int[] { 14, 18, 25, 39, 8 };
                SportType = DataTransceiver.SportType.SPORT_TYPE_CYCLING;
            }

            public ActivitySummaryInfo(Activity value)
            {
                ActivityName = value.ActivityName;
                ActivityFile = value.ActivityFilePath;

                // Distance is divided by 1000 to get the km the view prints. Moving time is
                // divided by 1000 and truncated to the seconds that TimeSpan.FromSeconds expects,
                // so 3725000 becomes 3725 and prints 01:02:05.
                TotalDistance = value.TotalDistance / 1000f;
                // These int casts truncate toward zero, so 123.9 m of gain becomes 123.
                ElevationGain = (int)value.ElevationGain;
                ElevationLoss = (int)value.ElevationLoss;
                AveragePower = (int)value.AveragePower;
                NormPower = (int)value.NormPower;
                TSS = (int)value.TSS;
                TotalMovingTime = (int)(value.TotalMovingTime / 1000);
                Calories = (int)value.Calories;
                AverageSpeed_ms = value.AverageSpeed;
                // Cadence and average heart rate are rounded rather than truncated, using
                // Math.Round's default to-even rule: 87.5 becomes 88 and 86.5 becomes 86.
                AverageCadence = (int)Math.Round(value.AverageCadence);
                AverageHeartRate = (int)Math.Round(value.AverageHeartRate);
                MaxHeartRate = value.MaxHeartRate;
                // The zone arrays are assigned by reference, so the widgets see the same array
                // objects the Activity holds.
                PowerZoneTimes = value.PowerZoneTimes;
                HRZoneTimes = value.HRZoneTimes;
                SportType = value.SportType;
            }
        }
    }
}
