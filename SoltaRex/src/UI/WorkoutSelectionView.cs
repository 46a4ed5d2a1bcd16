/*
 * Shows a modal picker for the workouts of one training plan. It has a title bar with logo, plan
 * name and position counter, a list widget for stepping through workouts, a stats row, a
 * description, a chart, and select and cancel buttons. Assigning TrainingPlan loads the workouts
 * into the list; each list change refills the details, and the new chart is swapped into the panel
 * on the next Update. The select button or Return raises OnWorkoutSelected with the current
 * Workout, while Cancel, Escape and OnClose call Close. Update must run every frame while the view
 * is visible to handle input, draw the view and render the instructional buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.UI;
using SoltaRex.Workouts;

namespace SoltaRex.UI
{
    internal class WorkoutSelectionView : InteractiveContainerElement
    {
        public string Title { get; set; }
        /// <summary>
        /// Signature of OnWorkoutSelected; element is this view and workout is the list entry at
        /// Index.
        /// </summary>
        public delegate void WorkoutSelectEventHandler(InteractiveContainerElement element, Workout workout);
        public event WorkoutSelectEventHandler OnWorkoutSelected;
        public bool ImperialUnits { get; set; }

        /// <summary>
        /// Instructional-buttons scaleform, requested lazily by ShowInstructionalButtons and null
        /// until that first runs.
        /// </summary>
        private Scaleform _sc;
        private ListItemWidget _liw;
        private const float DESCRIPTION_TEXT_SCALE = 0.65f;
        /// <summary>
        /// Width in characters, used both to wrap the description and to crop the author line.
        /// </summary>
        private const int TEXT_WRAPPING_LENGTH = 96;
        /// <summary>
        /// Descriptions longer than this are cut and get "..." appended.
        /// </summary>
        private const int MAX_DESCRIPTION_LENGTH = 375;
        private InteractiveContainerElement _mainPanel;
        private TextElement _titleText;
        private TextElement _workoutCount;
        private TextElement _workoutDescription;
        private TextElement _workoutTime;
        private TextElement _timeLabel;
        private TextElement _tss;
        private TextElement _tssLabel;
        private TextElement _intensity;
        private TextElement _intensityLabel;
        private TextElement _difficulty;
        private TextElement _difficultyLabel;
        private TextElement _workoutAuthor;
        private ContainerElement _chartBkg;
        private WorkoutChart _chartWidget;
        /// <summary>
        /// Index of the chart in _mainPanel.Items, recorded at construction so Update can replace
        /// the chart in the same slot and keep the draw order.
        /// </summary>
        private int _chartItemPosition;
        /// <summary>
        /// Set when a list change has built a new chart; Update inserts that chart into the panel
        /// and clears the flag.
        /// </summary>
        private bool _imagesChanged;
        private bool _recalculateLabelPositions;
        private Button _selectWorkoutButton;
        private PlanInfo _trainingPlan;
        
        
        /// <summary>
        /// Loads the plan's workouts through its directory name and hands them to ItemList, which
        /// also enables or disables the select button. The list-change handler reads this plan's
        /// name, so a plan has to be assigned before the list reports a change.
        /// </summary>
        public PlanInfo TrainingPlan {
            set {
                _trainingPlan = value;
                ItemList = WorkoutRetriever.GetWorkouts(_trainingPlan.DirectoryName);
            }
        }

        /// <summary>
        /// Proxies the list widget's items. The setter keeps the select button enabled exactly when
        /// the new list has at least one entry.
        /// </summary>
        public List<object> ItemList
        {
            get { return _liw.ItemList; }
            set {
                _liw.ItemList = value;
                if (value.Count > 0) {
                    _selectWorkoutButton.Enabled = true;
                } else {
                    _selectWorkoutButton.Enabled = false;
                }
            }
        }

        public int Index {
            get { return _liw.Index; }
            set { _liw.Index = value; }
        }

        /// <summary>
        /// Builds the whole layout once: a centred container scaled from this element's own size,
        /// split into a title bar TitleHeight tall and a main panel taking the remaining height.
        /// Every child is placed by fractions of those sizes. Event handlers are wired at the end,
        /// once all the fields they touch exist.
        /// </summary>
        public WorkoutSelectionView(string title, SizeF scale) {
            Title = title;
            Centered = true;
            
            InteractiveContainerElement container = new InteractiveContainerElement();
            // The centre of this element, together with Centered = true, keeps the scaled box in
            // the middle; for example, scale (0.6, 0.8) on a 1280×720 size gives a 768×576 box.
            container.Position = new PointF(Size.Width * 0.5f, Size.Height * 0.5f);
            container.Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height);
            container.Centered = true;

            SizeF titleBkgSize = new SizeF(container.Size.Width, Configuration.TitleHeight);
            SizeF mainPanelSize = new SizeF(container.Size.Width, container.Size.Height - Configuration.TitleHeight);
            PointF containerRelPos = new PointF(0, Configuration.TitleHeight);
            
            InteractiveContainerElement titleImageContainer = new InteractiveContainerElement(
                PointF.Empty,
                titleBkgSize,
                Configuration.TitleBkgColor
            );
            titleImageContainer.Centered = false;
            
            // The logo keeps a 1.32 aspect, matching the 70×53 header logo, at 70% of the bar
            // height: a bar 60 high gives 55.4×42, centred with 9 above and below.
            SizeF logoSize = new SizeF(titleBkgSize.Height * 1.32f * 0.7f, titleBkgSize.Height * 0.7f);
            CustomSprite image = new CustomSprite("Scripts\\mod_textures\\gtbikevlogo.png",
                logoSize,
                new PointF(Configuration.TitleMargin.Width, (titleImageContainer.Size.Height - logoSize.Height) / 2)
            );
            titleImageContainer.Items.Add(image);

            //Title
            _titleText = new TextElement(
                Title,
                new PointF(image.Position.X + image.Size.Width + Configuration.TitleMargin.Width, titleImageContainer.Position.Y + Configuration.TitleMargin.Height),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.TitleFont,
                Alignment.Left,
                true,
                false
            );
            titleImageContainer.Items.Add(_titleText);

            _workoutCount = new TextElement(
                "",
                new PointF(titleImageContainer.Size.Width * 0.95f, _titleText.Position.Y + 4),
                0.8f * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Right,
                true,
                false
            );
            titleImageContainer.Items.Add(_workoutCount);

            _mainPanel =
                new InteractiveContainerElement(containerRelPos, mainPanelSize, Configuration.MainPanelBkgColor);
            _mainPanel.Centered = false;
            float yMargin = _mainPanel.Size.Height * 0.05f;
            // Placeholder list holding only a message string, not a Workout. The select button is
            // disabled directly further down rather than through ItemList, so this entry cannot be
            // chosen.
            List<object> defaultList = new List<object>(){Utils.Format(Properties.Strings.NoWorkouts)};
            _liw = new ListItemWidget(
                new PointF(_mainPanel.Size.Width * 0.05f, yMargin),
                new SizeF(_mainPanel.Size.Width * 0.9f, _mainPanel.Size.Height * 0.05f),
                defaultList
            );
            _liw.HoverColor = Configuration.HoveringColor;
            _mainPanel.Items.Add(_liw);

            ContainerElement lineSeparator = new ContainerElement(new PointF(_liw.Position.X, _liw.Position.Y + 40), new SizeF(_liw.Size.Width, 4), Color.White);
            _mainPanel.Items.Add(lineSeparator);

            // The stats row sits at 17% of the panel height, with its small labels 10 units above;
            // the columns start at 17%, 34%, 50% and 65% of the width.
            float yStatsPos = _mainPanel.Size.Height * 0.17f;
            float yStatsTitlePos = yStatsPos - 10f;
            float titleSize = 0.4f;
            
            _workoutTime = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.17f, yStatsPos),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_workoutTime);
            _timeLabel = new TextElement(Utils.Format(Properties.Strings.Duration),
                new PointF(_workoutTime.Position.X, yStatsTitlePos),
                titleSize * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_timeLabel);

            _tss = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.34f, yStatsPos),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_tss);
            _tssLabel = new TextElement(Utils.Format(Properties.Strings.TrainingStressScore),
                new PointF(_tss.Position.X, yStatsTitlePos),
                titleSize * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_tssLabel);

            _intensity = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.5f, yStatsPos),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_intensity);
            _intensityLabel = new TextElement(Utils.Format(Properties.Strings.IntensityFactor),
                new PointF(_intensity.Position.X, yStatsTitlePos),
                titleSize * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_intensityLabel);

            _difficulty = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.65f, yStatsPos),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_difficulty);
            _difficultyLabel = new TextElement(Utils.Format(Properties.Strings.Difficulty),
                new PointF(_difficulty.Position.X, yStatsTitlePos),
                titleSize * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_difficultyLabel);

            // The description starts 50 units below the stats row; the list handler fills it
            // already wrapped.
            _workoutDescription = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.05f, yStatsPos + 50),
                DESCRIPTION_TEXT_SCALE * Config.LanguageFontAdjust,
                Color.White,
                Config.CommonTextFont,
                Alignment.Left);
            _mainPanel.Items.Add(_workoutDescription);

            float yChartPos = _mainPanel.Size.Height * 0.55f;
            _chartBkg = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.05f, yChartPos), new SizeF(_mainPanel.Size.Width * 0.9f, 100f), Configuration.WidgetBkgColor);
            _mainPanel.Items.Add(_chartBkg);

            // Created with no workout to hold the slot. The list handler builds a fresh chart per
            // workout, and Update swaps that chart into this slot.
            _chartWidget = new WorkoutChart(new PointF(_mainPanel.Size.Width * 0.05f, yChartPos),
                new SizeF(_mainPanel.Size.Width * 0.9f, 100f), null);
            _mainPanel.Items.Add(_chartWidget);
            _chartItemPosition = _mainPanel.Items.IndexOf(_chartWidget);

            _workoutAuthor = new TextElement("", new PointF(_mainPanel.Size.Width * 0.05f, yChartPos + _chartBkg.Size.Height), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Left);
            _mainPanel.Items.Add(_workoutAuthor);

            // Select and cancel sit at 26.5% and 73.5% of the width, symmetric about the middle
            // and bottom-aligned to the panel. Select stays disabled until ItemList receives a
            // non-empty list.
            _selectWorkoutButton = new Button(new PointF(_mainPanel.Size.Width * 0.265f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize,
                Utils.Format(Properties.Strings.SelectWorkoutButton),
                Configuration.ButtonColor);
            _selectWorkoutButton.HoverColor = Configuration.HoveringColor;
            _selectWorkoutButton.TextColor = Color.Black;
            _selectWorkoutButton.HoverTextColor = Color.White;
            _selectWorkoutButton.UpdateColors(false);
            _selectWorkoutButton.Enabled = false;
            _mainPanel.Items.Add(_selectWorkoutButton);

            Button cancelButton = new Button(new PointF(_mainPanel.Size.Width * 0.735f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize,
                Utils.Format(Properties.Strings.CancelButton),
                Color.Gray
            );
            cancelButton.HoverColor = Configuration.HoveringColor;
            cancelButton.TextColor = Color.Black;
            cancelButton.HoverTextColor = Color.White;
            cancelButton.UpdateColors(false);
            _mainPanel.Items.Add(cancelButton);

            container.Items.Add(titleImageContainer);
            container.Items.Add(_mainPanel);
            Items.Add(container);

            // _liw_OnListChanged touches most of the elements above, which is why it is subscribed
            // only after they are all built.
            _liw.OnListChanged += _liw_OnListChanged;
            _selectWorkoutButton.OnRelease += SelectWorkoutButton_OnRelease;
            cancelButton.OnRelease += delegate {
                Close();
            };
            OnKeyPressed += MainPanel_OnKeyPress;
            OnClose += delegate {
                Close();
            };
            _imagesChanged = false;
            _recalculateLabelPositions = false;
        }

        /// <summary>
        /// Raises OnWorkoutSelected with the workout at the current Index. It does nothing on an
        /// empty list or a disabled button, which also covers the placeholder entry.
        /// </summary>
        private void SelectWorkoutButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton) {
            if (ItemList.Count == 0 || !_selectWorkoutButton.Enabled) {
                return;
            }
            var currentWorkout = (Workout)ItemList[Index];
            OnWorkoutSelected?.Invoke(this, currentWorkout);
        }

        /// <summary>
        /// Refills every detail for the workout at Index, or blanks them all when the list is
        /// empty. The chart built here is not put into the panel yet: the handler only sets
        /// _imagesChanged, and Update does the swap before input and drawing run.
        /// </summary>
        private void _liw_OnListChanged(object sender, EventArgs e) {
            if (ItemList.Count > 0)
            {
                Workout currentWorkout = (Workout)ItemList[Index];
                _titleText.Caption = Utils.Format(Properties.Strings.WorkoutSelectionFromPlan, _trainingPlan.Name);
                // The counter is one-based: Index 2 in a list of 7 shows 3/7.
                _workoutCount.Caption = $"{Index + 1}/{ItemList.Count}";
                
                // A 400-character description keeps its first 375 characters plus "...", 378 in
                // all, before being wrapped at 96 characters per line.
                string descriptionToDisplay = currentWorkout.Description.Length <= MAX_DESCRIPTION_LENGTH
                    ? currentWorkout.Description
                    : currentWorkout.Description.Substring(0, MAX_DESCRIPTION_LENGTH) + "...";
                _workoutDescription.Caption = Utils.LineWrap(descriptionToDisplay, TEXT_WRAPPING_LENGTH);
                // TotalDuration is in seconds, e.g. 3725 shows as 01:02:05; the hh format shows
                // only the hour component, so 24 hours or more loses the days. A distance workout
                // shows its distance.
                _workoutTime.Caption = currentWorkout.TimeDuration ? TimeSpan.FromSeconds(currentWorkout.TotalDuration).ToString(@"hh\:mm\:ss") : WKItemWidget.FormatDistance(currentWorkout.TotalDuration);
                // TSS is rounded to a whole number (47.6 shows 48), and intensity below is shown
                // with one decimal (0.756 shows 0.8).
                _tss.Caption = $"{(int)Math.Round(currentWorkout.TSS)}";
                _intensity.Caption = $"{currentWorkout.IntensityFactor:F1}";
                _difficulty.Caption = currentWorkout.Difficulty ?? "";

                _chartBkg.Enabled = true;
                _timeLabel.Enabled = true;
                _intensityLabel.Enabled = true;
                _tssLabel.Enabled = true;
                _difficultyLabel.Enabled = true;
                _recalculateLabelPositions = true;

                _workoutAuthor.Caption = Utils.LineCrop(
                    Utils.Format(Properties.Strings.Author, currentWorkout.Author), TEXT_WRAPPING_LENGTH);
                // Same position and size as the placeholder chart; only the workout differs.
                _chartWidget = new WorkoutChart(new PointF(_mainPanel.Size.Width * 0.05f, _mainPanel.Size.Height * 0.55f),
                    new SizeF(_mainPanel.Size.Width * 0.9f, 100f), currentWorkout);
                _chartWidget.Visible = true;

                _imagesChanged = true;
            }
            else
            {
                // Empty list: the title keeps the plan name, every value is blanked, the labels
                // and chart background are disabled and the current chart is hidden.
                _titleText.Caption = Utils.Format(Properties.Strings.WorkoutSelectionFromPlan, _trainingPlan.Name);
                _workoutCount.Caption = ""; 
                _workoutDescription.Caption = "";
                _workoutTime.Caption = "";
                _tss.Caption = "";
                _intensity.Caption = "";
                _difficulty.Caption = "";

                _chartBkg.Enabled = false;
                _timeLabel.Enabled = false;
                _intensityLabel.Enabled = false;
                _tssLabel.Enabled = false;
                _difficultyLabel.Enabled = false;
                _recalculateLabelPositions = false;

                _workoutAuthor.Caption = "";
                _chartWidget.Visible = false;
            }
        }

        /// <summary>
        /// Return behaves like the select button, with the same guards, and Escape closes the view;
        /// other keys are ignored here.
        /// </summary>
        private void MainPanel_OnKeyPress(InteractiveContainerElement element, Keys keyPressed) {
            if (keyPressed == Keys.Return) {
                if (ItemList.Count == 0 || !_selectWorkoutButton.Enabled) {
                    return;
                }
                var currentWorkout = (Workout)ItemList[Index];
                OnWorkoutSelected?.Invoke(this, currentWorkout);
            } else if (keyPressed == Keys.Escape) {
                Close();
            }
        }
        
        /// <summary>
        /// Showing the view starts the MinigameTransitionIn screen effect, looped with duration 0,
        /// and hiding it stops the effect, so it runs while the view is visible.
        /// </summary>
        public override bool Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
                if (value)
                    GTA.UI.Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                else
                    GTA.UI.Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
            }
        }

        /// <summary>
        /// Hides the base method with new, so it only runs when called through this type, as Update
        /// does. The movie is requested on first use; each call then clears and refills four slots,
        /// for the phone select, cancel, right and left controls, with right and left sharing one
        /// game label.
        /// </summary>
        public new void ShowInstructionalButtons() {
            if (_sc == null) {
                _sc = Scaleform.RequestMovie("instructional_buttons");
            }
            _sc.CallFunction("CLEAR_ALL");
            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
            _sc.CallFunction("CREATE_CONTAINER");
            _sc.CallFunction("SET_DATA_SLOT", 0, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneSelect, 0), Game.GetLocalizedString("HUD_INPUT2"));
            _sc.CallFunction("SET_DATA_SLOT", 1, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneCancel, 0), Game.GetLocalizedString("HUD_INPUT3"));
            _sc.CallFunction("SET_DATA_SLOT", 2, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneRight, 0), Game.GetLocalizedString("HUD_INPUT1B"));
            _sc.CallFunction("SET_DATA_SLOT", 3, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneLeft, 0), Game.GetLocalizedString("HUD_INPUT1B"));
        }
        
        /// <summary>
        /// Adds one slot with the given control and caption. _sc must already have been requested
        /// by ShowInstructionalButtons.
        /// </summary>
        public void DrawInstructionalButton(int slot, GTA.Control control, string text) {
            _sc.CallFunction("SET_DATA_SLOT", slot, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)control, 0), text);
        }

        /// <summary>
        /// Per-frame driver that does nothing while the view is hidden. Order matters: the pending
        /// chart swap runs before input and drawing, so the new chart is drawn this frame. The
        /// buttons movie is rebuilt before it is rendered at the end. Controls are adjusted every
        /// frame because the game honours these calls only for the current frame.
        /// </summary>
        public void Update() {
            if (!Visible) return;
            if (_imagesChanged) {
                // Replaces the old chart at its recorded index instead of appending, so the other
                // items keep their positions.
                _mainPanel.Items.RemoveAt(_chartItemPosition);
                _mainPanel.Items.Insert(_chartItemPosition, _chartWidget);
                _imagesChanged = false;
            }

            if (_recalculateLabelPositions) {
                _recalculateLabelPositions = false;
            }

            ShowInstructionalButtons();
            
            // Mouse controls and cursor display are set each frame before ProcessMouse reads the
            // cursor.
            Function.Call(Hash._UPDATE_MOUSE_CONTROLS);
            Function.Call(Hash.SET_MOUSE_CURSOR_THIS_FRAME);
            
            ProcessMouse();
            ProcessControls();
            Draw();
            
            // Attack is disabled so that a click in the view is not also taken as a game attack.
            // The cursor axes and buttons are kept enabled for the view.
            Game.DisableControlThisFrame(GTA.Control.Attack);
            Game.EnableControlThisFrame(GTA.Control.CursorX);
            Game.EnableControlThisFrame(GTA.Control.CursorY);
            Game.EnableControlThisFrame(GTA.Control.CursorCancel);
            Game.EnableControlThisFrame(GTA.Control.CursorAccept);
            _sc.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
            _sc.Render2D();
        }
    }
}
