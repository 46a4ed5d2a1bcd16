/*
 * Builds and runs a course picker: a list of courses with description, stats, elevation profile
 * image, author and loop/reverse checkboxes, a map image, and Select and Cancel buttons. A change
 * in the list widget fills every caption from the selected course and builds replacement sprites.
 * The course retriever reports images and stats later from its own thread; those reports are
 * queued and replayed at the start of Update. Update must be called each frame: it applies queued
 * reports, swaps pending sprites into the panel, re-aligns unit labels, then draws the view and
 * the instructional buttons. Choosing a course raises OnCourseSelected with the course, or with
 * null when the placeholder entry is selected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml.Schema;
using GTA;
using GTA.UI;
using SoltaRex;
using SoltaRex.Properties;
using SoltaRex.Network;
using GTA.Native;


namespace SoltaRex.UI
{
    using SoltaRex.Courses;

    class CourseSelectionView : InteractiveContainerElement
    {
        /// <summary>
        /// Handlers receive this view and the chosen course; the course is null when the selection
        /// is the placeholder at index 0.
        /// </summary>
        public delegate void CourseSelectEventHandler(InteractiveContainerElement element, CourseRetriever.CourseInfo course);
        public event CourseSelectEventHandler OnCourseSelected;

        /// <summary>
        /// Static, so every instance shares one overlay and each constructor call replaces it;
        /// Update rewrites its text with the mouse position and list widget state on every visible
        /// frame.
        /// </summary>
        static Debug debugCViewInfo;

        const float DESCRIPTION_TEXT_SCALE = 0.65f;
        /// <summary>
        /// Maximum characters per line passed to LineWrap for the description and to LineCrop for
        /// the author and category captions.
        /// </summary>
        const int TEXT_WRAPPING_LENGTH = 56;

        /// <summary>
        /// Instructional buttons movie, null until the first ShowInstructionalButtons call requests
        /// it, then reused.
        /// </summary>
        Scaleform _sc = null;

        ListItemWidget _liw;
        InteractiveContainerElement _mainPanel;

        TextElement _courseCount;
        TextElement _courseDescription;
        
        TextElement _connectedUsers;
        TextElement _connectedUsersLabel;
        TextElement _courseDistance;
        TextElement _distanceLabel;
        TextElement _courseDistanceUnits;
        TextElement _courseElevationGain;
        TextElement _courseElevGainUnits;
        TextElement _elevationGainLabel;
        TextElement _courseCategory;
        TextElement _categoryLabel;

        TextElement _courseAuthor;
        CheckBoxItem _loopCourse;
        CheckBoxItem _reverseCourse;
        CustomSprite _trackMapSprite;
        ContainerElement _profileBkg;
        CustomSprite _profileSprite;
        /// <summary>
        /// Indexes of the profile and map sprites inside _mainPanel.Items, captured right after
        /// each was added. Update replaces whatever sits at these slots, so no item may be inserted
        /// or removed ahead of them later or the wrong element would be replaced.
        /// </summary>
        int _profileItemPosition;
        int _trackMapItemPosition;

        CourseRetriever _courseRetriever;

        /// <summary>
        /// Set when new sprite objects are assigned to _trackMapSprite or _profileSprite; the panel
        /// keeps drawing the old ones until Update swaps them in and clears this flag.
        /// </summary>
        bool _imagesChanged;
        /// <summary>
        /// Set whenever the distance or elevation captions change, so that Update moves each units
        /// label to the right edge of its value text.
        /// </summary>
        bool _recalculateLabelPositions;
        /// <summary>
        /// A concurrent queue lets the retriever thread enqueue while Update dequeues without any
        /// lock.
        /// </summary>
        readonly ConcurrentQueue<Action> _retrieverUpdates = new ConcurrentQueue<Action>();

        public string Title { get; set; }
        public bool ImperialUnits { get; set; }
        public CourseRetriever courseRetriever
        {
            private get { return _courseRetriever; }
            // Each assignment adds the handlers again without removing them from the previous
            // retriever. Setting this more than once means both handlers run once for each
            // assignment. The retriever raises them on its own thread, so they run in Update.
            set { 
                _courseRetriever = value;
                _courseRetriever.OnLoadImages  += (c, m, p) => _retrieverUpdates.Enqueue(() => OnCourseImagesLoaded(c, m, p));
                _courseRetriever.OnStatsUpdated += c => _retrieverUpdates.Enqueue(() => OnCourseStatsUpdated(c));
            }
        }

        /// <summary>
        /// The list widget's backing list. Entry 0 is treated as a placeholder and is never cast;
        /// every entry from index 1 on must be a CourseRetriever.CourseInfo, or the casts in the
        /// handlers throw.
        /// </summary>
        public List<object> ItemList
        {
            get { return _liw.ItemList; }
            set { _liw.ItemList = value; }
        }

        public int Index
        {
            get { return _liw.Index; }
            set { _liw.Index = value; }
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Showing starts the minigame transition screen effect as a looped effect; hiding
                // stops it.
                base.Visible = value;
                if (value)
                    Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                else
                    Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
            }
        }

        /// <summary>
        /// scale is the fraction of this element's own size that the visible panel takes, for
        /// example 0.8 by 0.9; child positions below are relative to their parent panel.
        /// </summary>
        public CourseSelectionView(String title, SizeF scale)
        {
            debugCViewInfo = new Debug(
                    new PointF(0.85f, 0.6f),
                    new SizeF(0.16f, 0.4f),
                    0.4f,
                    new SizeF(0.01f, 0.01f));

            this.Title = title;

            Centered = true;

            // Invisible panel containing all elements on the course selection view.
            InteractiveContainerElement panel = new InteractiveContainerElement();
            // Position is this element's midpoint, paired with Centered set just below.
            panel.Position = new PointF(this.Size.Width * 0.5f, this.Size.Height * 0.5f);
            panel.Size = new SizeF(this.Size.Width * scale.Width, this.Size.Height * scale.Height);
            panel.Centered = true;

            SizeF titleSize = new SizeF(panel.Size.Width, Configuration.TitleHeight);
            // The title strip takes TitleHeight off the top; the main panel fills the rest and
            // starts right below it.
            SizeF mainPanelSize = new SizeF(panel.Size.Width, panel.Size.Height - Configuration.TitleHeight);
            PointF mainPanelPos = new PointF(0.0f, Configuration.TitleHeight);


            // Title panel.
            InteractiveContainerElement titlePanel = new InteractiveContainerElement(PointF.Empty, titleSize, Configuration.TitleBkgColor);
            titlePanel.Centered = false;
            
            // Logo height is 70% of the title strip and its width 1.32 times that height; the
            // (strip height - logo height) / 2 offset centres it vertically.
            SizeF logoSize = new SizeF((titleSize.Height * 1.32f) * 0.7f, (titleSize.Height * 0.7f));
            // SoltaRex txt logo
            CustomSprite gtbs = new CustomSprite(@"Scripts\mod_textures\soltarexlogo.png", logoSize, 
                new PointF(Configuration.TitleMargin.Width, (titlePanel.Size.Height - logoSize.Height) / 2.0f));
            titlePanel.Items.Add(gtbs);

            // View title.
            TextElement titleText = new TextElement(Title,
                new PointF(gtbs.Position.X + gtbs.Size.Width + Configuration.TitleMargin.Width, titlePanel.Position.Y + Configuration.TitleMargin.Height),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            titlePanel.Items.Add(titleText);

            // Course # / Total Courses
            _courseCount = new TextElement("", new PointF(titlePanel.Size.Width * 0.95f, titleText.Position.Y + 4.0f),
                0.8f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Right, true, false);
            titlePanel.Items.Add(_courseCount);

            // Main panel.
            _mainPanel = new InteractiveContainerElement(mainPanelPos, mainPanelSize, Configuration.MainPanelBkgColor);
            _mainPanel.Visible = true;
            _mainPanel.Centered = false;

            // The list widget starts 5% down the main panel and holds only the placeholder text at
            // index 0 until ItemList is assigned.
            float yListPos = _mainPanel.Size.Height * 0.05f;
            List<object> initialList = new List<object>();
            initialList.Add(SoltaRex.Utils.Format(Strings.NoCourses));
            _liw = new ListItemWidget(new PointF(_mainPanel.Size.Width * 0.05f, yListPos),
                 new SizeF(_mainPanel.Size.Width * 0.52f, _mainPanel.Size.Height * 0.05f),
                 initialList, 0);
            _liw.HoverColor = Configuration.HoveringColor;
            _liw.Visible = true;
            _mainPanel.Items.Add(_liw);

            // Horizontal line
            ContainerElement line = new ContainerElement(new PointF(_liw.Position.X, _liw.Position.Y + 40), new SizeF(_liw.Size.Width, 4), Color.White);
            _mainPanel.Items.Add(line);

            // Course Description
            _courseDescription = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.05f, line.Position.Y + 15),
                DESCRIPTION_TEXT_SCALE * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseDescription);

            // Stats
            float yCourseTopHeading = _mainPanel.Size.Height * 0.4f;
            float yCourseTopLabel = yCourseTopHeading + 21.0f;
            float yCourseHeading = yCourseTopHeading + 35.0f;
            float labelTextSize = 0.4f;

            // Connected riders
            _connectedUsers = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.05f, yCourseTopHeading),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_connectedUsers);
            _connectedUsersLabel = new TextElement(SoltaRex.Utils.Format(Strings.Riders),
                new PointF(_connectedUsers.Position.X, yCourseHeading),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_connectedUsersLabel);
            // Distance
            _courseDistance = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.17f, yCourseTopHeading),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseDistance);
            _courseDistanceUnits = new TextElement("",
                new PointF(_courseDistance.Position.X, yCourseTopLabel),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseDistanceUnits);
            _distanceLabel = new TextElement(SoltaRex.Utils.Format(Strings.Distance),
                new PointF(_courseDistance.Position.X, yCourseHeading),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_distanceLabel);
            // Elevation
            _courseElevationGain = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.27f, yCourseTopHeading),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseElevationGain);
            _courseElevGainUnits = new TextElement("",
                new PointF(_courseElevationGain.Position.X, yCourseTopLabel),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseElevGainUnits);
            _elevationGainLabel = new TextElement(SoltaRex.Utils.Format(Strings.ElevationGain),
                new PointF(_courseElevationGain.Position.X, yCourseHeading),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_elevationGainLabel);
            // Category
            _courseCategory = new TextElement("",
                new PointF(_mainPanel.Size.Width * 0.39f, yCourseTopHeading),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseCategory);
            _categoryLabel = new TextElement(SoltaRex.Utils.Format(Strings.Category),
                new PointF(_courseCategory.Position.X, yCourseHeading),
                labelTextSize * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_categoryLabel);


            // Profile Image
            float profileImageYPos = yCourseHeading + 25.0f;
            _profileBkg = new ContainerElement(new PointF(_mainPanel.Size.Width * 0.05f, profileImageYPos), new SizeF(400f, 100f), Configuration.WidgetBkgColor);
            _mainPanel.Items.Add(_profileBkg);
            _profileSprite = new CustomSprite(@"Scripts\mod_textures\noprofile_400x100.png", new SizeF(400, 100),
                                                new PointF((_mainPanel.Size.Width * 0.05f),
                                                           profileImageYPos));
            _mainPanel.Items.Add(_profileSprite);
            // Recorded for Update, which swaps a new profile sprite into this exact slot.
            _profileItemPosition = _mainPanel.Items.IndexOf(_profileSprite);

            _courseAuthor = new TextElement("", new PointF(_mainPanel.Size.Width * 0.05f, profileImageYPos + _profileBkg.Size.Height), 0.5f * Config.LanguageFontAdjust,
                                               Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(_courseAuthor);
            // Both checkboxes sit 25 units below the author line, at 15% and 34% of the panel
            // width.
            _loopCourse = new CheckBoxItem(new PointF(_mainPanel.Size.Width * 0.15f, _courseAuthor.Position.Y + 25.0f), SoltaRex.Utils.Format(Strings.LoopCourse), false);
            _mainPanel.Items.Add(_loopCourse);
            _reverseCourse = new CheckBoxItem(new PointF(_mainPanel.Size.Width * 0.34f, _courseAuthor.Position.Y + 25.0f), SoltaRex.Utils.Format(Strings.ReverseCourse), false);
            _mainPanel.Items.Add(_reverseCourse);

            // GTA5 Map Image
            _trackMapSprite = new CustomSprite(@"Scripts\mod_textures\gtavsatmap_700x900_grey.png", new SizeF(280, 360),
                                                new PointF((_mainPanel.Size.Width * 0.6f),
                                                           yListPos));
            _mainPanel.Items.Add(_trackMapSprite);
            // Recorded for Update, which swaps a new map sprite into this exact slot.
            _trackMapItemPosition = _mainPanel.Items.IndexOf(_trackMapSprite);


            // Join button
            Button joinButton = new Button(new PointF(_mainPanel.Size.Width * 0.265f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                                           Configuration.ButtonSize, SoltaRex.Utils.Format(Strings.SelectCourseButton), Configuration.ButtonColor);
            joinButton.HoverColor = Configuration.HoveringColor;
            joinButton.TextColor = Color.Black;
            joinButton.HoverTextColor = Color.White;
            joinButton.UpdateColors(false);
            _mainPanel.Items.Add(joinButton);

            // Cancel button
            Button cancelButton = new Button(new PointF(_mainPanel.Size.Width * 0.735f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                                             Configuration.ButtonSize, SoltaRex.Utils.Format(Strings.CancelButton), Color.Gray);
            cancelButton.HoverColor = Configuration.HoveringColor;
            cancelButton.TextColor = Color.Black;
            cancelButton.HoverTextColor = Color.White;
            cancelButton.UpdateColors(false);
            _mainPanel.Items.Add(cancelButton);

            // Items added last are shown on top.
            panel.Items.Add(titlePanel);
            panel.Items.Add(_mainPanel);

            // Finally, add the panel anywhere in the item list.
            this.Items.Add(panel);

            // Events are wired after every element exists, because the handlers write to the text
            // and sprite fields created above.
            _liw.OnListChanged += new EventHandler(_liw_OnListChanged);
            joinButton.OnRelease += new ClickEvent(SelectCourseButton_OnRelease);
            cancelButton.OnRelease += new ClickEvent((element, relpos, rightbtn) => { Close(); });
            this.OnKeyPressed += MainPanel_OnKeyPress;
            this.OnClose += (object o, EventArgs e) => { Close(); };

            _imagesChanged = false;
            _recalculateLabelPositions = false;
        }

        /// <summary>
        /// Shared by the Select button and the Enter key. At index 0 nothing is read from the list
        /// and subscribers get null; otherwise the states are written into the selected course
        /// object itself, so they stay on it after the view closes.
        /// </summary>
        void SelectCourseButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            CourseRetriever.CourseInfo course = null;
            if (Index > 0)
            {
                course = (CourseRetriever.CourseInfo)ItemList[Index];
                // The button and Enter both copy the checkbox states into the course.
                course.LoopActive = _loopCourse.Checked;
                course.Reverse = _reverseCourse.Checked;
            }
                
            // Raised only when at least one handler is attached.
            if (OnCourseSelected != null)
                OnCourseSelected(this, course);
        }

        /// <summary>
        /// For a real course it fills every caption and re-enables the labels; at index 0 it blanks
        /// captions, disables the labels and hides the checkboxes.
        /// </summary>
        private void _liw_OnListChanged(object sender, EventArgs e)
        {
            if (Index > 0)
            {
                CourseRetriever.CourseInfo course = (CourseRetriever.CourseInfo)ItemList[Index];
                // The counts leave out the placeholder: with four entries and Index 2, this shows
                // 2/3.
                _courseCount.Caption = string.Format("{0}/{1}", Index, ItemList.Count - 1);
                _courseDescription.Caption = SoltaRex.Utils.LineWrap(course.Description, TEXT_WRAPPING_LENGTH);
                
                _profileBkg.Enabled = true;
                _distanceLabel.Enabled = true;
                _connectedUsersLabel.Enabled = true;
                _elevationGainLabel.Enabled = true;
                _categoryLabel.Enabled = true;
                // Captions change below, so Update realigns the units labels on its next pass.
                _recalculateLabelPositions = true;

                SetDynamicCaptions(course);

                _courseAuthor.Caption = SoltaRex.Utils.LineCrop(SoltaRex.Utils.Format(Strings.Author, course.Author.Name), TEXT_WRAPPING_LENGTH);
                // The checkboxes appear only for loop courses. The loop state is restored from the
                // course, while reverse is cleared on every change, so a reverse choice is lost
                // when the selection moves away and back.
                _loopCourse.Visible = course.Loop;
                _loopCourse.Checked = course.LoopActive;
                _reverseCourse.Visible = course.Loop;
                _reverseCourse.Checked = false;

                // These defaults matter only when no retriever is set; GetCourseImages fills out
                // parameters, so with a retriever it supplies both paths itself.
                string mapPath = @"Scripts\mod_textures\gtavsatmap_700x900_grey.png";
                string profilePath = @"Scripts\mod_textures\noprofile_400x100.png";
                if (courseRetriever != null)
                    courseRetriever.GetCourseImages(course, out mapPath, out profilePath);
                // The new sprites reuse the old size and position; they wait in the fields until
                // Update swaps them into the panel.
                _trackMapSprite = new CustomSprite(mapPath, _trackMapSprite.Size, _trackMapSprite.Position);
                _profileSprite = new CustomSprite(profilePath, _profileSprite.Size, _profileSprite.Position);
                _imagesChanged = true;
            }
            else
            {
                _courseCount.Caption = "";
                _courseDescription.Caption = SoltaRex.Utils.LineWrap(SoltaRex.Utils.Format(Strings.NoCourseSelected), TEXT_WRAPPING_LENGTH);
                _connectedUsers.Caption = "";
                _connectedUsersLabel.Enabled = false;
                _courseDistance.Caption = "";
                _courseDistanceUnits.Caption = "";
                _distanceLabel.Enabled = false;
                _courseElevationGain.Caption = "";
                _elevationGainLabel.Enabled = false;
                _courseElevGainUnits.Caption = "";
                _courseCategory.Caption = "";
                _categoryLabel.Enabled = false;
                _courseAuthor.Caption = "";
                _loopCourse.Visible = false;
                _reverseCourse.Visible = false;
                _profileBkg.Enabled = false;

                // The default grey map and no-profile images return whenever the placeholder is
                // selected.
                _trackMapSprite = new CustomSprite(@"Scripts\mod_textures\gtavsatmap_700x900_grey.png", _trackMapSprite.Size, _trackMapSprite.Position);
                _profileSprite = new CustomSprite(@"Scripts\mod_textures\noprofile_400x100.png", _profileSprite.Size, _profileSprite.Position);
                _imagesChanged = true;
            }
        }

        /// <summary>
        /// Enter acts like the Select button and Escape closes the view; any other key is ignored
        /// here.
        /// </summary>
        void MainPanel_OnKeyPress(InteractiveContainerElement element, System.Windows.Forms.Keys keyPressed)
        {
            if (keyPressed == System.Windows.Forms.Keys.Enter)
            {
                SelectCourseButton_OnRelease(this, PointF.Empty, false);
            } else if (keyPressed == System.Windows.Forms.Keys.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Replays a retriever image report. The Id check drops reports for a course that is no
        /// longer selected, and nothing happens at index 0, so a late download cannot overwrite the
        /// current images.
        /// </summary>
        private void OnCourseImagesLoaded(CourseRetriever.CourseInfo course, string mapImagePath, string profileImagePath)
        {
            if (Index > 0 && course.Id == ((CourseRetriever.CourseInfo)ItemList[Index]).Id)
            {
                _trackMapSprite = new CustomSprite(mapImagePath, _trackMapSprite.Size, _trackMapSprite.Position);
                _profileSprite = new CustomSprite(profileImagePath, _profileSprite.Size, _profileSprite.Position);
                _imagesChanged = true;
            }
        }

        /// <summary>
        /// Same selection check as for images: stats for a course that is no longer selected are
        /// ignored.
        /// </summary>
        private void OnCourseStatsUpdated(CourseRetriever.CourseInfo course)
        {
            if (Index > 0 && course.Id == ((CourseRetriever.CourseInfo)ItemList[Index]).Id)
            {
                _recalculateLabelPositions = true;
                SetDynamicCaptions(course);
            }
        }

        /// <summary>
        /// Writes the captions that can change while the view is open. The rider count comes from
        /// RemotePlayers only while multiplayer is connected, otherwise "--". Units follow
        /// ImperialUnits as read at this call; changing it later has no effect until the next list
        /// change or stats report.
        /// </summary>
        private void SetDynamicCaptions(CourseRetriever.CourseInfo course)
        {
            if (Multiplayer.IsConnected)
                _connectedUsers.Caption = string.Format("{0}", RemotePlayers.PlayerCount(course.Id));
            else
                _connectedUsers.Caption = "--";

            // Example: a 12.34 km course shows 12.3 with Km; in imperial mode the distance is
            // first multiplied by KM_TO_MILES, then formatted to one decimal.
            float courseDistance = ImperialUnits ? (course.Distance * Utils.KM_TO_MILES) : course.Distance;
            string distanceUnit = ImperialUnits ? "Mi" : "Km";
            _courseDistance.Caption = string.Format("{0:F1}", courseDistance);
            _courseDistanceUnits.Caption = distanceUnit;
            _courseDistanceUnits.Enabled = true;
            
            // The imperial value is truncated by the int cast, not rounded.
            int courseElevation = ImperialUnits ? (int)(course.ElevationGain * Utils.MTS_TO_FEET) : course.ElevationGain;
            string elevationUnit = ImperialUnits ? "ft" : "m";
            _courseElevationGain.Caption = string.Format("{0}", courseElevation);
            _courseElevGainUnits.Caption = elevationUnit;
            
            // Categories are joined with commas and cropped to the wrapping length.
            _courseCategory.Caption = SoltaRex.Utils.LineCrop(string.Join(", ", course.Category) ?? "", TEXT_WRAPPING_LENGTH);
        }

        /// <summary>
        /// Called by Update every frame: requests the movie once, then clears and rebuilds four
        /// slots for select, cancel, right and left, with the last two sharing one label.
        /// </summary>
        public void ShowInstructionalButtons()
        {
            if (_sc == null)
                _sc = Scaleform.RequestMovie("instructional_buttons");
            _sc.CallFunction("CLEAR_ALL");
            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
            _sc.CallFunction("CREATE_CONTAINER");
            _sc.CallFunction("SET_DATA_SLOT", 0, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON, 2, (int)Control.CellphoneSelect, 0), Game.GetLocalizedString("HUD_INPUT2"));
            _sc.CallFunction("SET_DATA_SLOT", 1, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON, 2, (int)Control.CellphoneCancel, 0), Game.GetLocalizedString("HUD_INPUT3"));
            _sc.CallFunction("SET_DATA_SLOT", 2, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON, 2, (int)Control.CellphoneRight, 0), Game.GetLocalizedString("HUD_INPUT1B"));
            _sc.CallFunction("SET_DATA_SLOT", 3, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON, 2, (int)Control.CellphoneLeft, 0), Game.GetLocalizedString("HUD_INPUT1B"));
        }

        /// <summary>
        /// Draws an Instructional Button on a given slot
        /// </summary>
        /// <param name="slot">The key slot</param>
        /// <param name="control">Which control</param>
        /// <param name="text">The button label</param>
        public void DrawInstructionalButton(int slot, Control control, string text)
        {
            // Needs _sc, so ShowInstructionalButtons must have run first. A slot set here lasts
            // only until the next ShowInstructionalButtons call, which clears all slots.
            _sc.CallFunction("SET_DATA_SLOT", slot, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON, 2, (int)control, 0), text);
        }


        /// <summary>
        /// Per-frame entry point. Queued retriever work runs first, even while the view is hidden,
        /// so the queue does not grow while the view is closed; everything after the Visible check
        /// runs only while shown.
        /// </summary>
        public void Update()
        {
            while (_retrieverUpdates.TryDequeue(out Action update))
                update();
            if (!Visible)
                return;

            if (_imagesChanged)
            {
                // Removing and then inserting at the same index keeps the list length unchanged,
                // so the other recorded index stays valid whichever pair runs first.
                _mainPanel.Items.RemoveAt(_trackMapItemPosition);
                _mainPanel.Items.Insert(_trackMapItemPosition, _trackMapSprite);

                _mainPanel.Items.RemoveAt(_profileItemPosition);
                _mainPanel.Items.Insert(_profileItemPosition, _profileSprite);
                _imagesChanged = false;
            }

            if (_recalculateLabelPositions)
            {
                // Each units label moves to the right edge of its value text, using the value's
                // Width after the caption change; the vertical position is kept.
                _courseDistanceUnits.Position = new PointF(_courseDistance.Position.X + _courseDistance.Width, _courseDistanceUnits.Position.Y);
                _courseElevGainUnits.Position = new PointF(_courseElevationGain.Position.X + _courseElevationGain.Width, _courseElevGainUnits.Position.Y);
                _recalculateLabelPositions = false;
            }

            ShowInstructionalButtons();

            
            // Both natives act for this frame only, so they are repeated on every visible Update.
            Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
            Function.Call(Hash._SET_MOUSE_CURSOR_THIS_FRAME);

            ProcessMouse();
            ProcessControls();
            Draw();

            // Attack is suppressed for this frame, while the cursor movement, accept and cancel
            // controls are kept active for the instructional buttons movie.
            Game.DisableControlThisFrame(GTA.Control.Attack);
            // mouse controls for scaleform movie
            Game.EnableControlThisFrame(GTA.Control.CursorX);
            Game.EnableControlThisFrame(GTA.Control.CursorY);
            Game.EnableControlThisFrame(GTA.Control.CursorCancel);
            Game.EnableControlThisFrame(GTA.Control.CursorAccept);

            // The movie is drawn after the view, so the buttons appear over it.
            _sc.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
            _sc.Render2D();

            PointF cursorPos = new PointF(Game.GetControlValueNormalized(GTA.Control.CursorX), Game.GetControlValueNormalized(GTA.Control.CursorY));
            // The debug text is cleared and rebuilt from scratch each frame before the overlay
            // draws.
            debugCViewInfo.DebugString = "";
            debugCViewInfo.DebugString += String.Format("Mouse=({0}) ", cursorPos);
            debugCViewInfo.DebugString += "LIWPanel " + _liw.DbgString + " \n";
            debugCViewInfo.Draw();
        }
    }
}
