/*
 * Shows a structured-workout panel at the top centre of the screen. An interval progress strip
 * with time or distance left sits above a main panel showing target and actual power, a power zone
 * band, cadence, heart rate, ERG status and power adjustment. Assigning Workout subscribes
 * TargetChanged to the workout's target-change event, which rescales the zone band and hands the
 * current segment to the progress strip. Update then pulls segment, target and rider data from the
 * same workout on every call, refreshes captions and colors, and draws. The target caption step
 * stores the target power in _targetPowerValue and the actual power step reads it, so that order
 * in Update matters.
 */
using System;
using System.Drawing;
using GTA.UI;
using Color = System.Drawing.Color;
using SoltaRex.Properties;
using GTA;

namespace SoltaRex.UI
{
	internal class WorkoutHUD: InteractiveContainerElement
	{

        private Workouts.Workout _workout;
        
        private IntervalsBar _progressBar;
        private TextElement _actualPower;
        private TextElement _actualPowerUnits;
        private TextElement _targetPower;
        private TextElement _targetPowerUnits;
        private TextElement _actualCadence;
        private TextElement _actualHeartRate;
        private TextElement _timeLeftText;
        private TextElement _ERGLabel;
        private PowerZoneBar _powerZoneBar;
        private TextElement _targetCadence;
        private TextElement _powerAdjustText;
        
        /// <summary>
        /// Light gray shared by every target readout (target power, its units and target cadence),
        /// which keeps targets visually apart from the white live values.
        /// </summary>
        private Color _targetColor = Color.FromArgb(0xFF, 195, 195, 195);
        /// <summary>
        /// Last target power shown. It is 0 during free ride, which switches off the over/under
        /// coloring of actual power.
        /// </summary>
        private int _targetPowerValue;

        /// <summary>
        /// Kept as a field because the caption methods place units relative to its size.
        /// </summary>
        private InteractiveContainerElement _mainPanel;

        
        public WorkoutHUD(SizeF scale)
		{
            Centered = false;

            SizeF containerSize = new SizeF(
                Size.Width * scale.Width,
                Size.Height * scale.Height);
            // Because Centered is set on the container, this point is its centre: in the middle of
            // the screen horizontally and half its own height down, so its top edge touches the
            // top of the screen.
            PointF position = new PointF(
                Size.Width * 0.50f,
                containerSize.Height * 0.50f);


            InteractiveContainerElement container = new InteractiveContainerElement();
            container.Position = position;
            container.Size = containerSize;
            container.Centered = true;
            

            // The progress strip takes a title-height band across the full width, and the main
            // panel fills the rest directly below it.
            SizeF progressBarPanelSize = new SizeF(
                container.Size.Width,
                Configuration.TitleHeight);

            SizeF mainPanelSize = new SizeF(
                container.Size.Width,
                container.Size.Height - progressBarPanelSize.Height);

            PointF mainPanelPosition = new PointF(0, progressBarPanelSize.Height);    

            

            InteractiveContainerElement progressBarPanel = new InteractiveContainerElement(
                PointF.Empty, 
                progressBarPanelSize, 
                Color.Transparent
            );
            progressBarPanel.Centered = false;

            // The bar occupies the middle 40% of the strip's height (30% to 70%), with the time
            // text right-aligned over it at 99% of the width.
            _progressBar = new IntervalsBar(
                new PointF(0, progressBarPanel.Size.Height * 0.3f),
                new SizeF(progressBarPanel.Size.Width, progressBarPanel.Size.Height * 0.4f)
            );

            _timeLeftText = new GTA.UI.TextElement(
                "",
                new PointF(progressBarPanel.Size.Width * 0.99f, progressBarPanel.Size.Height * 0.305f),
                0.5f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true, 
                false
            );
            progressBarPanel.Items.Add(_progressBar);
            progressBarPanel.Items.Add(_timeLeftText);
            


            _mainPanel = new InteractiveContainerElement(
                mainPanelPosition, 
                mainPanelSize, 
                Configuration.MainPanelBkgColor
            );
            _mainPanel.Centered = false;
            
            _ERGLabel = new GTA.UI.TextElement(
                "ERG",
                new PointF(_mainPanel.Size.Width * 0.02f, _mainPanel.Size.Height * 0.02f),
                0.5f,
                Color.Gray,
                Config.CommonTextFont,
                GTA.UI.Alignment.Left,
                true, 
                true
            );
            
            // Placeholder until the first Update, which blanks it at 100% and otherwise shows the
            // adjustment.
            _powerAdjustText = new GTA.UI.TextElement(
                "100%",
                new PointF(_mainPanel.Size.Width * 0.99f, _mainPanel.Size.Height * 0.02f),
                0.5f,
                Color.Gray,
                Config.CommonTextFont,
                GTA.UI.Alignment.Right,
                true, 
                true
            );

            _targetPower = new GTA.UI.TextElement(
                "",
                new PointF(_mainPanel.Size.Width * 0.50f, _mainPanel.Size.Height * 0f), 
                1f * Config.LanguageFontAdjust,
                _targetColor,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Center,
                true, 
                false
            );

            // Position is left empty here because it depends on the rendered width of the target
            // caption; ChangeTargetPowerCaption sets it each time.
            _targetPowerUnits = new GTA.UI.TextElement(
                "w",
                PointF.Empty, 
                0.25f * Config.LanguageFontAdjust,
                _targetColor,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Left,
                true, 
                false
            );
            
            // The band spans the middle half of the panel width; TargetChanged rescales it and
            // shows or hides it.
            _powerZoneBar = new PowerZoneBar(
                new PointF(_mainPanel.Size.Width * 0.25f, _mainPanel.Size.Height * 0.33f),
                new SizeF(_mainPanel.Size.Width * 0.50f, 12)
            );

            _actualPower = new GTA.UI.TextElement(
                "0",
                new PointF(_mainPanel.Size.Width * 0.50f, _mainPanel.Size.Height * 0.45f),
                2f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Center,
                true, 
                false
            );

            // The initial position uses the width of the "0" caption; ChangeCurrentPowerCaption
            // moves it as the number's width changes.
            _actualPowerUnits = new GTA.UI.TextElement(
                "w",
                new PointF(_mainPanel.Size.Width * 0.5f + _actualPower.Width * 0.5f, _mainPanel.Size.Height * 0.8f),
                0.5f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Left,
                true, 
                false
            );

            _targetCadence = new GTA.UI.TextElement(
                "",
                new PointF(_mainPanel.Size.Width * 0.93f, _mainPanel.Size.Height * 0.32f),
                0.66f * Config.LanguageFontAdjust,
                _targetColor,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                false
            );


            _actualCadence = new GTA.UI.TextElement(
                "",
                new PointF(_mainPanel.Size.Width * 0.93f, _mainPanel.Size.Height * 0.60f),
                1f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true, 
                false
            );

            int iconSize = 24;
            var cadenceIcon = new CustomSprite(
                @"Scripts\mod_textures\cad-icon.png",
                new SizeF(iconSize, iconSize),
                new PointF(_mainPanel.Size.Width * 0.935f, _mainPanel.Size.Height * 0.68f),
                Color.FromArgb(255, 255, 255, 255) //we always use white, modification for color will be done by blending parameter
            );

            _actualHeartRate = new GTA.UI.TextElement(
                "",
                new PointF(_mainPanel.Size.Width * 0.075f, _mainPanel.Size.Height * 0.6f),
                1f,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Left,
                true, 
                false
            );

            var hrIcon = new CustomSprite(
                @"Scripts\mod_textures\hr-icon.png",
                new SizeF(iconSize, iconSize),
                new PointF(_mainPanel.Size.Width * 0.02f, _mainPanel.Size.Height * 0.68f),
                Color.FromArgb(255, 255, 255, 255) //we always use white, modification for color will be done by blending parameter
            );



            _mainPanel.Items.Add(cadenceIcon);
            _mainPanel.Items.Add(hrIcon);
            _mainPanel.Items.Add(_ERGLabel);
            _mainPanel.Items.Add(_powerAdjustText);
            _mainPanel.Items.Add(_targetPower);
            _mainPanel.Items.Add(_targetPowerUnits);
            _mainPanel.Items.Add(_powerZoneBar);
            _mainPanel.Items.Add(_actualPower);
            _mainPanel.Items.Add(_actualPowerUnits);
            _mainPanel.Items.Add(_actualHeartRate);
            _mainPanel.Items.Add(_targetCadence);
            _mainPanel.Items.Add(_actualCadence);
            
            
            container.Items.Add(progressBarPanel);
            container.Items.Add(_mainPanel);
            
            this.Items.Add(container);
        }


        /// <summary>
        /// Unsubscribing from the previous workout first leaves only one workout driving
        /// TargetChanged. The new value must not be null, since it is subscribed to
        /// unconditionally.
        /// </summary>
        public Workouts.Workout Workout { 
            set { 
                
                //unbind the callback in old workout (if exists)
                if (_workout != null)
                    _workout.OnWorkoutTargetChanged -= TargetChanged;

                _workout = value;

                //bind the callback from new workout
                _workout.OnWorkoutTargetChanged += TargetChanged;
            } 
        }


        public void Update()
        {
            // Nothing is refreshed or drawn while the HUD is hidden, before a workout is assigned,
            // or when the workout has no current segment.
            if (Visible && _workout != null && _workout.CurrentSegment != null)
            {

                double timeRemaining = _workout.CurrentSegment.TotalDuration - _workout.CurrentSegment.ElapsedDuration;
                TimeSpan t = TimeSpan.FromSeconds(timeRemaining);
                // The hours field is shown only at one hour or more. For example 3725 s shows
                // "01:02:05" and 125 s shows "02:05". A distance workout shows the distance left.
                if (!_workout.TimeDuration)
                {
                    _timeLeftText.Caption = WKItemWidget.FormatDistance(timeRemaining);
                }
                else if (timeRemaining >= 3600)
                {
                    _timeLeftText.Caption = t.ToString(@"hh\:mm\:ss");
                }
                else
                {
                    _timeLeftText.Caption = t.ToString(@"mm\:ss");
                }



                // Must run before ChangeCurrentPowerCaption, which compares actual power with the
                // _targetPowerValue set here.
                ChangeTargetPowerCaption(_workout.CurrentTarget.Power);


                // Elapsed over total as a 0-1 fraction; for example 90 of 300 s gives 0.3. A zero
                // total yields NaN or infinity from the double division rather than an exception.
                _progressBar.Progress = (float)((double)_workout.CurrentSegment.ElapsedDuration / (double)_workout.CurrentSegment.TotalDuration);

                // The captions show weighted averages, while the missing-reading checks inside
                // these methods look at the raw values in CurrentRiderData.
                ChangeCurrentPowerCaption(_workout.CurrentRiderData.PowerWeightedAverage);
                ChangeCurrentCadenceCaption(_workout.CurrentRiderData.CadenceWeightedAverage);
                ChangeCurrentHeartRateCaption(_workout.CurrentRiderData.HeartRate);


                // A target cadence of 0 means none is set, and the target readout is hidden.
                if (_workout.CurrentTarget.Cadence > 0)
                {
                    _targetCadence.Caption = String.Format("{0}", _workout.CurrentTarget.Cadence);
                    _targetCadence.Enabled = true;
                }
                else
                    _targetCadence.Enabled = false;


                // Enabled is reset on each call so the label reappears when the status returns to
                // Engaged or Disengaged. Any status not listed keeps the previous color.
                _ERGLabel.Enabled = true;
                switch (DataTransceiver.ERGMode) {
                    case DataTransceiver.ERGStatus.Engaged:
                        _ERGLabel.Color = Color.White;
                        break;

                    case DataTransceiver.ERGStatus.Disengaged:
                        _ERGLabel.Color = Color.Gray;
                        break;

                    case DataTransceiver.ERGStatus.FreeRide:
                    case DataTransceiver.ERGStatus.Off:
                    case DataTransceiver.ERGStatus.Unavailable:
                        _ERGLabel.Enabled = false;
                        break;
                }

                // A 100% adjustment is left blank; any other value, such as 95, shows as "95%".
                if (_workout.PowerAdjust == 100)
                    _powerAdjustText.Caption = "";
                else
                    _powerAdjustText.Caption = String.Format("{0}%", _workout.PowerAdjust);


                this.Draw();
            }

        }

        private void TargetChanged(Workouts.WorkoutInstantaneousTarget newTarget)
        {
            // Only a change of nominal target rescales the band; other notifications leave the
            // band and the progress strip untouched. For example, PowerAdjust 110 with
            // NominalPower 200 takes the zone from 220 W, and with UserFTP 250 the scale runs from
            // 62 to 375 W.
            if (newTarget.NominalTargetChanged)
            {
                // The band and its zone follow the adjusted target, as the target caption does.
                float adjust = newTarget.PowerAdjust / 100f;
                byte  nomPowerZone = Workouts.Workout.GetPowerZoneFromPower((int)(newTarget.NominalPower * adjust));
                int powerZoneLow = (int)(Config.UserFTP * 0.25f);
                int powerZoneHigh = (int)(Config.UserFTP * 1.5f);
                
                _powerZoneBar.SetPowerScale(powerZoneLow, powerZoneHigh, (int)(newTarget.PowerToleranceBottom * adjust), (int)(newTarget.PowerToleranceTop * adjust), nomPowerZone);
                // The strip takes whatever segment is current on the workout when the notification
                // arrives; Update only sets its progress.
                _progressBar.Segment = _workout.CurrentSegment;
                _progressBar.Visible = true;

                // NoTarget hides the band, but the band is still rescaled above.
                if (newTarget.NoTarget) //case no target set
                {
                    _powerZoneBar.Visible = false;
                }
                else
                {
                    _powerZoneBar.Visible = true;
                }
            }
        }

        

        private void ChangeTargetPowerCaption(int power)
        {
            // Free-ride segments show a text instead of a number and zero the stored target, which
            // turns off the actual power coloring.
            if (_workout.CurrentSegment.Type == Workouts.WorkoutSegmentType.FreeRide)
            {
                _targetPower.Caption = Utils.Format(Strings.FreeRideSegment, "");
                _targetPowerUnits.Caption = "";
                _targetPowerValue = 0;
            }
            else
            {
                _targetPower.Caption = power.ToString();
                _targetPowerUnits.Caption = "w"; 
                // The units follow the centred number at half the panel width plus half the
                // caption width; for example, a 400-wide panel and a 60-wide caption put them at x
                // = 230.
                _targetPowerUnits.Position = new PointF(
                    _mainPanel.Size.Width * 0.5f + _targetPower.Width * 0.5f,
                    _mainPanel.Size.Height * 0.12f
                );
                _targetPowerValue = power;
            }
        }

        private void ChangeCurrentPowerCaption(int power)
        {
            // A raw Power of -1 marks a missing reading. Dashes replace the number, and the zone
            // bar and the color keep their previous state.
            if (_workout.CurrentRiderData.Power == -1)
            {
                _actualPower.Caption = "---";
                _actualPowerUnits.Caption = "";
            }
            else
            {
                // The caption shows the passed average, and the color bands below use the stored
                // target. With a 200 W target, anything above 240 W is red, below 160 W gray and
                // in between white; the color is always white when the target is 0.
                _actualPower.Caption = power.ToString();
                _actualPowerUnits.Caption = "w";
                _actualPowerUnits.Position = new PointF(
                    _mainPanel.Size.Width * 0.5f + _actualPower.Width * 0.5f,
                    _mainPanel.Size.Height * 0.8f
                );

                //update power bar
                _powerZoneBar.CurrentPower = power;


                //use red color when power is higher than 0.20 the target
                if (_targetPowerValue != 0 && power > _targetPowerValue * 1.20f)
                {
                    _actualPower.Color = Color.Red;
                    _actualPowerUnits.Color = Color.Red;
                }
                // use gray color when power is lower than 0.20 the target
                else if (_targetPowerValue != 0 && power < _targetPowerValue * 0.80f)
                {
                    _actualPower.Color = Color.Gray;
                    _actualPowerUnits.Color = Color.Gray;
                }
                else
                {
                    _actualPower.Color = Color.White;
                    _actualPowerUnits.Color = Color.White;
                }
            }
        }

        private void ChangeCurrentCadenceCaption(byte cadence)
        {
            // 255 is the missing-cadence marker. Only the caption changes then, so the last color
            // stays.
            if (_workout.CurrentRiderData.Cadence == 255)
            {
                _actualCadence.Caption = "--";
            }
            else
            {
                _actualCadence.Caption = cadence.ToString();
                // Reset to white on each call, then turned red when a target cadence exists and
                // the raw cadence falls outside its tolerance band; values equal to the bounds
                // count as inside.
                _actualCadence.Color = Color.White;
                if (_workout.CurrentTarget.Cadence != 0)
                {
                    if (_workout.CurrentRiderData.Cadence > _workout.CurrentTarget.CadenceToleranceTop
                        || _workout.CurrentRiderData.Cadence < _workout.CurrentTarget.CadenceToleranceBottom)
                    {
                        _actualCadence.Color = Color.Red;
                    }
                }
            }
        }


        private void ChangeCurrentHeartRateCaption(byte heartRate)
        {
            // 255 marks a missing heart-rate reading.
            if (_workout.CurrentRiderData.HeartRate == 255)
            {
                _actualHeartRate.Caption = "--";
            }
            else
            {
                _actualHeartRate.Caption = heartRate.ToString();
            }
        }
    }
}
