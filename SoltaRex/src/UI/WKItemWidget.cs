/*
 * Builds one row of the workout segment list. WKItemData captures the segment's durations, target
 * powers, repeats and zone, and SetData turns them into a caption whose layout depends on the
 * segment type. HighLight switches the row to the selected look, with the zone colour as
 * background and a ">" prefix. NormalColor switches it back to the plain look and greys the text
 * once the segment is completed. CompletionLevel marks the row completed and places a medal at its
 * top right, chosen by the completion percentage. Durations print as seconds and minutes, or as a
 * distance when the workout is measured in metres.
 */
using System;
using System.Drawing;

using GTA.UI;
using SoltaRex.Properties;
using SoltaRex.Workouts;

namespace SoltaRex.UI
{
    /// <summary>
    /// Per-row copy of the segment values that the caption and the highlight use; SetData
    /// overwrites some fields for Steady and Interval segments.
    /// </summary>
    class WKItemData
    {
        // Steady, Interval
        public float TotalDuration;
        public int TargetWatts;
        public int SecondaryTargetWatts;
        public float SecondaryTotalDuration;
        public bool Completed;
        public byte CompletionPct;
        // Common
        public WorkoutSegmentType Type;

        // Interval
        public byte Repeats;

        // Interval, Steady
        public byte PowerZone;
    }

    class WKItemWidget : InteractiveContainerElement
    {
        SizeF MEDAL_SIZE = new SizeF(24, 24);
        private PointF MEDAL_POSITION;
        Color HIGHLIGHT_COLOR = Color.DarkOrange;
        Color NORMAL_BK_COLOR = Color.Transparent;
        Color NORMAL_TEXT_COLOR = Color.White;
        Color COMPLETED_TEXT_COLOR = Color.Gray;

        WKItemData _itemData;
        bool _timeDuration;

        TextElement _textElement;
        Sprite _completionSprite;

        /// <summary>
        /// timeDuration: the segment durations are seconds; false: metres.
        /// </summary>
        public WKItemWidget(PointF position, SizeF size, WorkoutSegment segment, bool timeDuration) : base(position, size)
        {
            _timeDuration = timeDuration;
             MEDAL_POSITION = new PointF(Size.Width - MEDAL_SIZE.Width, 0);
            _textElement = new TextElement("", new PointF(2, 0) ,0.5f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left);


            Items.Add(_textElement);

            SetData(segment);
        }

        /// <summary>
        /// Adds only the background and the prefix. A second call without NormalColor in between
        /// gives "&gt;&gt;", and NormalColor strips just one character, so the two calls must
        /// alternate.
        /// </summary>
        public void HighLight()
        {
            Color = Configuration.ZoneColor[_itemData.PowerZone];
            _textElement.Caption = ">" + _textElement.Caption;
        }

        public void NormalColor()
        {
            Color = NORMAL_BK_COLOR;

            // Completed is set only by CompletionLevel, so a row turns grey once it shows a medal.
            if(_itemData.Completed)
            {
                _textElement.Color = COMPLETED_TEXT_COLOR;
            }
            else
            {
                _textElement.Color = NORMAL_TEXT_COLOR;
            }

            if(_textElement.Caption.StartsWith(">"))
            {
                _textElement.Caption = _textElement.Caption.Substring(1);
            }
        }

        private void SetData(WorkoutSegment segment)
        {
            _itemData = new WKItemData();

            _itemData.TotalDuration = segment.TotalDuration;
            _itemData.SecondaryTotalDuration = segment.SecondaryDurationValue;
            _itemData.TargetWatts = segment.RoundedStartTargetPower;
            _itemData.SecondaryTargetWatts = segment.RoundedEndTargetPower;
            _itemData.Type = segment.Type;
            _itemData.Repeats = segment.Repeats;
            _itemData.PowerZone = segment.TrainingZone;

            switch (_itemData.Type)
            {
                case WorkoutSegmentType.Warmup:

                    _textElement.Caption = Utils.Format(Strings.WarmupSegment, ConvertDurationToString(_itemData.TotalDuration));

                    break;

                case WorkoutSegmentType.Cooldown:
                    _textElement.Caption = Utils.Format(Strings.CooldownSegment, ConvertDurationToString(_itemData.TotalDuration));

                    break;

                case WorkoutSegmentType.Steady:

                    // Steady rows show the segment's single rounded power instead of the start
                    // power.
                    _itemData.TargetWatts = segment.RoundedTargetPower;

                    _textElement.Caption = String.Format("{0} @{1}W", ConvertDurationToString(_itemData.TotalDuration), _itemData.TargetWatts);
                    break;

                case WorkoutSegmentType.Ramp:
                    string ramp = Utils.Format(Strings.RampDown);
                    // The label is RampDown unless the start power is below the end power, so
                    // equal powers read as down.
                    if(segment.StartTargetPower < segment.EndTargetPower)
                    {
                        ramp = Utils.Format(Strings.RampUp);
                    }

                    _textElement.Caption = String.Format("{0} {1} {2}W -> {3}W", ConvertDurationToString(_itemData.TotalDuration), ramp, _itemData.TargetWatts, _itemData.SecondaryTargetWatts);

                    break;

                case WorkoutSegmentType.Interval:

                    // An interval row shows one on phase: TotalDuration becomes the on-phase
                    // duration, and the zone comes from the on-phase power. Example: 30 s at 300
                    // W, 90 s at 150 W and 5 repeats read "30 sec @300W + 1.5 min @150W  x 5".
                    _itemData.TotalDuration = segment.DurationValue;
                    _itemData.PowerZone = Workout.GetPowerZoneFromPower(segment.RoundedStartTargetPower);

                    _textElement.Caption =
                        String.Format("{0} @{1}W ", ConvertDurationToString(_itemData.TotalDuration), _itemData.TargetWatts) +
                        String.Format("+ {0} @{1}W ", ConvertDurationToString(_itemData.SecondaryTotalDuration), _itemData.SecondaryTargetWatts) +
                        String.Format(" x {0}", _itemData.Repeats);

                    break;

                case WorkoutSegmentType.FreeRide:

                    _textElement.Caption = Utils.Format(Strings.FreeRideSegment, ConvertDurationToString(_itemData.TotalDuration));
                    break;

                default:
                    _textElement.Caption = String.Format("{0} @{1}W", ConvertDurationToString(_itemData.TotalDuration), _itemData.TargetWatts);
                    break;
            }

        }

        public byte CompletionLevel
        {
            set
            {
                // Any assignment counts as completion, even a low percentage.
                _itemData.Completed = true;
                _itemData.CompletionPct = value;

                // Drops the earlier medal so at most one is shown. On the first call there is none
                // to remove.
                Items.Remove(_completionSprite);

                // The lower bounds are exclusive: 86 and up gives gold, 66 to 85 silver, 51 to 65
                // bronze, and 50 or less the generic medal.
                if (_itemData.CompletionPct > 85)
                {
                    _completionSprite = new Sprite("mpmissionend", "goldmedal", MEDAL_SIZE, MEDAL_POSITION);
                }
                else if (_itemData.CompletionPct > 65)
                {
                    _completionSprite = new Sprite("mpmissionend", "silvermedal", MEDAL_SIZE, MEDAL_POSITION);
                }
                else if (_itemData.CompletionPct > 50)
                {
                    _completionSprite = new Sprite("mpmissionend", "bronzemedal", MEDAL_SIZE, MEDAL_POSITION);
                }
                else
                {
                    _completionSprite = new Sprite("commonmenu", "common_medal", MEDAL_SIZE, MEDAL_POSITION);
                }

                Items.Add(_completionSprite);
            }
        }

        private string ConvertDurationToString(float durationValue)
        {
            if (!_timeDuration)
                return FormatDistance(durationValue);
            string sDuration;
            // Whole minutes print as integers and other values with one decimal. Example: 120
            // gives "2 min", 90 gives "1.5 min" and 45 gives "45 sec".
            if (durationValue >= 60)
            {
                float minDurationValue = durationValue / 60;
                if (durationValue % 60 == 0)
                {
                    sDuration = String.Format("{0} min", (int)minDurationValue);
                }
                else
                {
                    sDuration = String.Format("{0:F1} min", minDurationValue);
                }
            }
            else
            {
                sDuration = String.Format("{0} sec", durationValue);
            }

            return sDuration;
        }

        /// <summary>
        /// Duration of a distance workout: "800 m" or "1.5 km", or miles with imperial units.
        /// </summary>
        internal static string FormatDistance(double metres)
        {
            if (Config.Imperial)
                return String.Format("{0:F2} mi", metres / 1000 * Utils.KM_TO_MILES);
            // Metric distances below 1000 are truncated to whole metres, so 800.7 gives "800 m",
            // while 1500 gives "1.5 km".
            return metres >= 1000 ? String.Format("{0:F1} km", metres / 1000) : String.Format("{0} m", (int)metres);
        }
    }
}
