/*
 * Shows a horizontal power scale with a coloured band for the target power range and a thin white
 * cursor for the current power. SetPowerScale sets the scale and the target range, then starts a
 * two-second tween of the band's low edge from its previous value to the new one. Draw advances
 * that tween on each frame using wall-clock time and recomputes the band's position and width
 * before drawing the children. CurrentPower only moves the cursor. Draw and CurrentPower both skip
 * their work while the scale span is zero or negative, so nothing moves before the first
 * SetPowerScale.
 */
using GTA.UI;
using System;
using System.Drawing;

namespace SoltaRex.UI
{
    public class PowerZoneBar : InteractiveContainerElement
    {
        const float TWEEN_TIME_SECS = 2.0f;

        Color _barBackgroundColor;
        Color _barTargetSegmentColor;
        ContainerElement _barBackground;
        ContainerElement _barTargetSegment;
        ContainerElement _currentPowerCursor;
        SizeF _barSize;
        
        int _powerScaleLow;
        int _powerScaleHigh;
        int _targetPowerScaleLow;
        int _targetPowerScaleHigh;

        /// <summary>
        /// Remaining distance in watts of the band's low edge behind _targetPowerScaleLow. A
        /// positive value means the band is still below its target.
        /// </summary>
        float _interpolationTargetPowerScale;
        float _interpolationSpeed;
        /// <summary>
        /// UtcNow in milliseconds at the last Draw or SetPowerScale, used to turn
        /// _interpolationSpeed into a per-frame step.
        /// </summary>
        long _lastDrawTime;

        public PowerZoneBar(PointF position, SizeF size)
            : base()
        {
            _barSize = size;

            _barBackgroundColor = Color.DarkGray;
            _barTargetSegmentColor = Color.FromArgb(255, 0, 0, 0);

            InteractiveContainerElement cont = new InteractiveContainerElement();
            cont.Position = position;
            cont.Size = _barSize;
            cont.Centered = false;

            _barBackground = new ContainerElement(PointF.Empty, _barSize, _barBackgroundColor);
            cont.Items.Add(_barBackground);

            // Stays zero-sized until Draw has a valid scale to size it from.
            _barTargetSegment = new ContainerElement(PointF.Empty, new Size(0, 0), _barTargetSegmentColor);
            cont.Items.Add(_barTargetSegment);

            _currentPowerCursor = new ContainerElement(PointF.Empty, new SizeF(2, size.Height + 4), Color.White);
            cont.Items.Add(_currentPowerCursor);

            Items.Add(cont);

        }

        public void SetPowerScale(int powerL, int powerH, int targetPowerL, int targetPowerH, byte zone)
        {
            // On the first call the previous low is seeded with the scale low, so the band slides
            // in from the left end of the scale instead of jumping.
            if (_targetPowerScaleLow == 0)
            {
                _targetPowerScaleLow = powerL;
            }

            // Offset still to cover, stored as a distance behind the new target and measured from
            // where a running tween has got to. Example: old low 150, new 200 gives 50, drained at
            // 25 per second over the 2 s tween.
            _interpolationTargetPowerScale += targetPowerL - _targetPowerScaleLow;
            _interpolationSpeed = _interpolationTargetPowerScale / TWEEN_TIME_SECS;

            _powerScaleLow = powerL;
            _powerScaleHigh = powerH;
            _targetPowerScaleLow = targetPowerL;
            _targetPowerScaleHigh = targetPowerH;

            // zone indexes Configuration.ZoneColor directly.
            _barTargetSegment.Color = Configuration.ZoneColor[zone];

            // Resetting the clock here keeps the first Draw after a new scale from counting time
            // that passed before the call.
            _lastDrawTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public int CurrentPower
        {
            set
            {
                if((_powerScaleHigh - _powerScaleLow) > 0)
                {
                    // Maps power linearly onto the bar, clamped to 0 through the bar width.
                    // Example: a scale of 100 to 300 on a 200-wide bar puts 250 W at x 150, and
                    // 350 W at x 200.
                    float pos = (_barSize.Width * ((float)(value - _powerScaleLow) / (float)(_powerScaleHigh - _powerScaleLow)));

                    if (pos > 0)
                    {
                        if (pos < _barSize.Width)
                            _currentPowerCursor.Position = new PointF(pos, 0);
                        else
                            _currentPowerCursor.Position = new PointF(_barSize.Width, 0);
                    }
                    else
                    {
                        _currentPowerCursor.Position = PointF.Empty;
                    }

                }

            }
        }

        

        public override void Draw(SizeF offset)
        {
            if (!Visible)
                return;

            if ((_powerScaleHigh - _powerScaleLow) > 0)
            {

                long lapsedms = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - _lastDrawTime;

                _lastDrawTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

                int targetPowerLow = (int)(_targetPowerScaleLow - _interpolationTargetPowerScale);

                // Once the animated edge has passed the target in the direction of travel, the
                // tween stops and the band snaps to the target.
                if((_interpolationSpeed < 0 && targetPowerLow < _targetPowerScaleLow) || 
                    (_interpolationSpeed > 0 && targetPowerLow > _targetPowerScaleLow))
                {
                    _interpolationSpeed = 0;
                    targetPowerLow = _targetPowerScaleLow;
                    _interpolationTargetPowerScale = 0;
                }

                _interpolationTargetPowerScale -= (_interpolationSpeed * (lapsedms / 1000.0f));

                // Only the low edge is animated; the band keeps the width of the target range.
                int targetPowerHigh = targetPowerLow + (_targetPowerScaleHigh - _targetPowerScaleLow);

                float totalScaleSpan = _powerScaleHigh - _powerScaleLow;

                // Example: a scale of 100 to 300 (span 200) and a band of 150 to 250 on a 200-wide
                // bar give a margin of 0.25, so the band sits at x 50 and is 100 wide.
                float marginInPercent = (targetPowerLow - _powerScaleLow) / totalScaleSpan;

                // Prevent from overflow
                if (marginInPercent > 0.95)
                    marginInPercent = 0.95f;
                if (marginInPercent < 0)
                    marginInPercent = 0;

                PointF targetMarkPosition = new PointF(_barSize.Width * marginInPercent, 0);

                float targetMarkPctWidth = (targetPowerHigh - targetPowerLow) / totalScaleSpan;

                SizeF targetMarkSize = new SizeF(_barSize.Width * targetMarkPctWidth, _barSize.Height);

                _barTargetSegment.Position = targetMarkPosition;

                // Clips the band at the right edge. On the scale above, a band starting at 280
                // sits at x 180 and is cut from 100 to 20 wide.
                if(_barTargetSegment.Position.X + targetMarkSize.Width > _barSize.Width)
                {
                    targetMarkSize.Width = _barSize.Width - _barTargetSegment.Position.X;
                }
                _barTargetSegment.Size = targetMarkSize;
                    
            }

            base.Draw(offset);
        }


    }
}
