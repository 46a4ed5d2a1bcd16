/*
 * Builds the workout side panel. Its title area holds the workout name, a chart of the whole
 * workout under a translucent progress bar, a segment counter and the time or distance left. Below
 * it, a list panel holds one WKItemWidget row per visible segment. Setting Workout resets the
 * view, fills the list and replaces the chart. HighlightWorkoutSegment scrolls the list window and
 * highlights the current row, MarkSegmentCompleted puts a medal on a visible row, and Update
 * refreshes the remaining amount and the progress, then redraws. A row's index is its segment's
 * Order minus _firstVisibleSegment.
 */
using GTA.UI;
using SoltaRex.Workouts;
using System.Drawing;

namespace SoltaRex.UI
{
    class WorkoutDefinitionView : InteractiveContainerElement
    {
        const int LINE_HEIGHT = 25;

        Workout _workout;

        InteractiveContainerElement _titlePanel;
        InteractiveContainerElement _mainPanel;

        int _segmentCount = 0;

        TextElement _titleText;
        TextElement _segmentCountText;
        TextElement _timeLeftText;
        ProgressBar _progressBar;

        WorkoutChart _chartWidget;

        /// <summary>
        /// Number of whole LINE_HEIGHT rows that fit in the list panel; the Workout setter sets it.
        /// </summary>
        int _segmentsInViewport;
        /// <summary>
        /// Order of the segment in the top row.
        /// </summary>
        int _firstVisibleSegment;

        SizeF _titlePSize;

        public WorkoutDefinitionView(SizeF scale)
        {
            Centered = false;

            InteractiveContainerElement workoutViewPanel = new InteractiveContainerElement();
            // Placed at 81% of this element's width and 1% of its height; scale sizes the panel as
            // a fraction of this element's size.
            workoutViewPanel.Position = new PointF(Size.Width * 0.81f, Size.Height * 0.01f);
            workoutViewPanel.Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height);
            workoutViewPanel.Centered = false;

            _titlePSize = new SizeF(workoutViewPanel.Size.Width, Configuration.TitleHeight * 1.5f);

            SizeF mainSize = new SizeF(workoutViewPanel.Size.Width, workoutViewPanel.Size.Height - _titlePSize.Height);
            PointF mainPos = new PointF(0, _titlePSize.Height);

            _titlePanel = new InteractiveContainerElement(PointF.Empty, _titlePSize, Configuration.TitleBkgColor);
            _titlePanel.Centered = false;

            _titleText = new TextElement("",
                new PointF(Configuration.TitleMargin.Width * 0.5f, _titlePanel.Position.Y + Configuration.TitleMargin.Height * 0.5f),
                0.5f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            _titlePanel.Items.Add(_titleText);

            _progressBar = new ProgressBar(new PointF(Configuration.TitleMargin.Width * 0.5f, _titlePSize.Height * 0.6f),
                new SizeF(_titlePSize.Width * 0.95f, _titlePSize.Height * 0.33f));

            _progressBar.BackgroundColor = Color.Transparent;
            // The transparent background and partly transparent white fill let the chart placed
            // behind the bar show through.
            _progressBar.ForegroundColor = Color.FromArgb(179, Color.White);

            _titlePanel.Items.Add(_progressBar);

            _segmentCountText = new TextElement("",
                new PointF(Configuration.TitleMargin.Width * 0.5f, _titleText.Position.Y + (_titlePSize.Height * 0.26f)),
                0.5f * Config.LanguageFontAdjust, Color.White, Config.HUDMagnitudesFont, GTA.UI.Alignment.Left, true, false);
            _titlePanel.Items.Add(_segmentCountText);

            _timeLeftText = new TextElement("",
               new PointF(_titlePSize.Width * 0.97f, _titleText.Position.Y + (_titlePSize.Height * 0.26f)),
                0.5f * Config.LanguageFontAdjust, Color.White, Config.HUDMagnitudesFont, GTA.UI.Alignment.Right, true, false);
            _titlePanel.Items.Add(_timeLeftText);

            // Scrollable panel
            _mainPanel = new InteractiveContainerElement(mainPos, mainSize, Configuration.MainPanelBkgColor);
            _mainPanel.Centered = false;

            workoutViewPanel.Items.Add(_titlePanel);
            workoutViewPanel.Items.Add(_mainPanel);

            Items.Add(workoutViewPanel);
        }

        public Workout Workout
        {
            set
            {
                _workout = value;

                // Names longer than 40 characters are cut, and a null name gives a null caption.
                _titleText.Caption = _workout.Name?.Substring(0, System.Math.Min(_workout.Name.Length, 40));

                _firstVisibleSegment = 0;
                // Example: a list panel 260 high fits 10 rows.
                _segmentsInViewport = (int)(_mainPanel.Size.Height / LINE_HEIGHT);
                _progressBar.Progress = 0;

                FillViewWithSegments();

                // Removes the previous workout's chart so only one stays in the title panel.
                var idx = _titlePanel.Items.IndexOf(_chartWidget);
                if (idx >= 0)
                    _titlePanel.Items.RemoveAt(idx);

                _chartWidget = new WorkoutChart(
                    new PointF(Configuration.TitleMargin.Width * 0.5f, _titlePSize.Height * 0.6f),
                    new SizeF(_titlePSize.Width * 0.95f, _titlePSize.Height * 0.33f),
                    _workout);

                // Inserted right before the progress bar, so it comes earlier in the item list and
                // the bar lies on top of it.
                _titlePanel.Items.Insert(_titlePanel.Items.IndexOf(_progressBar), _chartWidget);
            }
        }

        private void FillViewWithSegments()
        {
            // Rebuilds every row from scratch, which loses the highlight; HighlightWorkoutSegment
            // applies it again after scrolling.
            _mainPanel.Items.Clear();
            _segmentCount = 0;
            foreach (var segment in _workout.SegmentList)
            {
                if (segment.Order >= _firstVisibleSegment &&
                    segment.Order < _firstVisibleSegment + _segmentsInViewport)
                {
                    // Rows are stacked in list order, so they line up with Order only while Orders
                    // run consecutively in that order.
                    AddWorkoutSegment(segment);
                }
            }
        }

        private void AddWorkoutSegment(WorkoutSegment segment)
        {
            WKItemWidget segmentWidget = new WKItemWidget(
                new PointF(0, _segmentCount++ * LINE_HEIGHT),
                new SizeF(_mainPanel.Size.Width, LINE_HEIGHT),
                segment,
                _workout.TimeDuration);

            _mainPanel.Items.Add(segmentWidget);

            // Applies the medal again for segments that are already completed, so scrolling keeps
            // them.
            MarkSegmentCompleted(segment);
        }

        public void HighlightWorkoutSegment(WorkoutSegment segment)
        {
            if (segment != null)
            {
                // Next segment appear at < 50% of the screen height
                while (segment.Order > (_firstVisibleSegment + (_segmentsInViewport / 2.0f)) && _workout.SegmentCount > (_firstVisibleSegment + _segmentsInViewport))
                {
                    _firstVisibleSegment++;
                    FillViewWithSegments();
                }

                // Every row is reset first so that only one row stays highlighted. The cast
                // requires every item of _mainPanel to be a WKItemWidget.
                _mainPanel.Items.ForEach(w => ((WKItemWidget)w).NormalColor());

                int firstPositionInList = segment.Order - _firstVisibleSegment;

                // Segments outside the visible window are skipped.
                if (firstPositionInList >= 0 && firstPositionInList < _mainPanel.Items.Count)
                    ((WKItemWidget)_mainPanel.Items[firstPositionInList]).HighLight();

                // Shows the one-based position over the last segment's Order plus one.
                _segmentCountText.Caption = string.Format("{0}/{1}", segment.Order + 1, _workout.SegmentList.Last.Value.Order + 1);
            }
        }

        public void MarkSegmentCompleted(WorkoutSegment segment)
        {
            if (segment != null && segment.Completed)
            {
                int firstPositionInList = segment.Order - _firstVisibleSegment;
                if (firstPositionInList >= 0 && firstPositionInList < _mainPanel.Items.Count)
                    ((WKItemWidget)_mainPanel.Items[firstPositionInList]).CompletionLevel = (byte)(segment.PowerCompliance * 100);
            }
        }

        public void Update()
        {
            // Also returns before any Workout has been set, because the list panel is still empty
            // then.
            if (!Visible || _mainPanel.Items.Count == 0)
                return;

            double timeLeft = _workout.TotalDuration - _workout.ElapsedDuration;
            System.TimeSpan timeLeftSpan = System.TimeSpan.FromSeconds(timeLeft);

            if (!_workout.TimeDuration)
            {
                _timeLeftText.Caption = WKItemWidget.FormatDistance(timeLeft);
            }
            else if (timeLeft >= 3600)
            {
                // Example: 3725 s reads "01:02:05", and 125 s reads "02:05".
                _timeLeftText.Caption = timeLeftSpan.ToString(@"hh\:mm\:ss");
            }
            else
            {
                _timeLeftText.Caption = timeLeftSpan.ToString(@"mm\:ss");
            }

            _progressBar.Progress = (float)((double)_workout.ElapsedDuration / (double)_workout.TotalDuration);

            Draw(); // Required bc. Workout progress can change while the game is paused
        }
    }
}
