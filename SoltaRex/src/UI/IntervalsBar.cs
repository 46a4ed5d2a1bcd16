/*
 * Draws one interval segment as a horizontal strip of alternating on and off blocks, each coloured
 * by the power zone of its phase, with a dark translucent mask over the part not yet ridden.
 * Segment must be set first because it builds both the blocks and the mask. Progress then only
 * moves and resizes that mask, and it does nothing while no segment has been set. Setting Segment
 * again discards the old blocks and mask and rebuilds them.
 */
using GTA.UI;
using SoltaRex.Properties;
using SoltaRex.Workouts;
using System;
using System.Drawing;

namespace SoltaRex.UI
{
    class IntervalsBar : InteractiveContainerElement
    {
        ContainerElement[] _barSegments;
        ContainerElement _barMask;

        InteractiveContainerElement _mainContainer;

        SizeF _barSize;

        WorkoutSegment _segment;

        public IntervalsBar(PointF position, SizeF size) : base()
        {
            _mainContainer = new InteractiveContainerElement();
            _mainContainer.Position = position;
            _mainContainer.Size = size;
            _mainContainer.Centered = false;

            _barSize = size;

            Items.Add(_mainContainer);
        }

        public WorkoutSegment Segment
        {
            set
            {
                _segment = value;

                if(_mainContainer.Items.Count > 0)
                {
                    _mainContainer.Items.Clear();
                }

                float currentWidth = 0;
                // Each phase gets a width in proportion to its share of TotalDuration. Example: a
                // 300-wide bar, TotalDuration 600 and phases of 60 and 40 give blocks 30 and 20
                // wide, so 6 repeats fill exactly 300.
                float startWidth = (_barSize.Width / _segment.TotalDuration) * _segment.DurationValue;
                float endWidth = (_barSize.Width / _segment.TotalDuration) * _segment.SecondaryDurationValue;


                // Two blocks per repeat: the even index holds the start-power phase and the odd
                // index the end-power phase.
                _barSegments = new ContainerElement[(_segment.Repeats * 2)];

                for (int i = 0; i < (_segment.Repeats * 2); i += 2)
                {
                    _barSegments[i] = new ContainerElement(
                    new PointF(currentWidth, 0),
                        new SizeF(startWidth, _barSize.Height),
                        Configuration.ZoneColor[Workout.GetPowerZoneFromPower(_segment.StartTargetPower)]);
                    currentWidth += startWidth;

                    _barSegments[i + 1] = new ContainerElement(new PointF(currentWidth, 0),
                        new SizeF(endWidth, _barSize.Height),
                        Configuration.ZoneColor[Workout.GetPowerZoneFromPower(_segment.EndTargetPower)]);
                    currentWidth += endWidth;

                    _mainContainer.Items.Add(_barSegments[i]);
                    _mainContainer.Items.Add(_barSegments[i + 1]);
                }

                // Added after all blocks, so it comes last in the item list and lies over them. It
                // starts out covering the full width, which means zero progress.
                _barMask = new ContainerElement(
                        new PointF(0, 0),
                        _barSize,
                        Color.FromArgb(150, 0, 0, 0));

                _mainContainer.Items.Add(_barMask);

                

            }
        }

        public float Progress
        {
            set
            {
                if(_barMask!=null) { 
                
                    // value is a fraction from 0 to 1, and the mask covers what remains on the
                    // right. Example: width 300 and value 0.25 put the mask at x 75 with width
                    // 225.
                    _barMask.Size = new SizeF((_barSize.Width * (1.0f - value)), _barSize.Height);
                    _barMask.Position = new PointF(_barSize.Width * (value), 0);
                }
            }
        }

    }
}
