/*
 * Shows a target cadence as centred text between two small cursors and flashes the cursors in time
 * with that cadence. The Cadence setter stores the target and its cycle length in milliseconds.
 * Draw runs every frame and places the riding time within the current cycle. It lights the left
 * cursor in the first quarter and the right one in the third quarter, green when Compliant is set
 * and red otherwise.
 */
using GTA.UI;
using System.Drawing;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    // Simple text and cursors meter
    internal class CadencePaceSimpleWidget : InteractiveContainerElement
    {
        private SizeF _widgetSize;
        private byte _cadence;
        private float _timePerCycle;
        private ContainerElement[] _cursor;
        private TextElement _targetCadence;

        /// <summary>
        /// Only chooses between green and red for a lit cursor.
        /// </summary>
        public bool Compliant;

        public CadencePaceSimpleWidget(PointF position, SizeF size, Color color)
        {
            _cursor = new ContainerElement[2];
            _widgetSize = size;
            // Child items are laid out relative to this inner group, which sits at the widget's
            // position.
            InteractiveContainerElement tempGroup = new InteractiveContainerElement();
            tempGroup.Position = position;
            tempGroup.Size = size;
            tempGroup.Centered = false;

            _targetCadence = new TextElement("", new PointF(tempGroup.Size.Width / 2, (tempGroup.Size.Height - 30) / 2),
                0.66f * Config.LanguageFontAdjust, color, Config.HUDMagnitudesFont, Alignment.Center, true, false);
            tempGroup.Items.Add(_targetCadence);
            SizeF cursorSize = new SizeF(4, 8);
            // The cursors sit at the left and right edges, halfway down.
            _cursor[0] = new ContainerElement(new PointF(cursorSize.Width / 2, tempGroup.Size.Height / 2), cursorSize, Color.White);
            _cursor[1] = new ContainerElement(new PointF(tempGroup.Size.Width - cursorSize.Width / 2, tempGroup.Size.Height / 2), cursorSize, Color.White);
            _cursor[0].Centered = true;
            _cursor[1].Centered = true;
            tempGroup.Items.Add(_cursor[0]);
            tempGroup.Items.Add(_cursor[1]);
            Items.Add(tempGroup);
        }

        public byte Cadence
        {
            set
            {
                _cadence = value;
                _targetCadence.Caption = _cadence.ToString();
                // Milliseconds per revolution, equal to 60000 / cadence; a cadence of 90 gives
                // about 666.7 ms.
                _timePerCycle = 1f / (_cadence / 60f) * 1000f;
            }
        }

        public override void Draw(SizeF offset)
        {
            // Position within the current cycle. With 666.7 ms cycles, 1100 ms of riding gives
            // 433.3 ms, which falls in the third quarter, so the right cursor lights.
            float ridingTimeInThisCycle = DataTransceiver.RidingTime_ms % _timePerCycle;
            if (ridingTimeInThisCycle > 0 && ridingTimeInThisCycle < _timePerCycle * 0.25)
            {
                if (Compliant)
                {
                    _cursor[0].Color = Color.LightGreen;
                    _cursor[0].Size = new SizeF(6, 8);
                }
                else
                {
                    _cursor[0].Color = Color.Red;
                    _cursor[0].Size = new SizeF(6, 8);
                }
            }
            else if (ridingTimeInThisCycle > _timePerCycle * 0.5 && ridingTimeInThisCycle < _timePerCycle * 0.75)
            {
                if (Compliant)
                {
                    _cursor[1].Color = Color.LightGreen;
                    _cursor[1].Size = new SizeF(6, 8);
                }
                else
                {
                    _cursor[1].Color = Color.Red;
                    _cursor[1].Size = new SizeF(6, 8);
                }
            }
            else
            {
                // The second and fourth quarters reset both cursors to grey and 4 px wide, ending
                // any flash.
                _cursor[0].Color = Color.DarkGray;
                _cursor[0].Size = new SizeF(4, 8);
                _cursor[1].Color = Color.DarkGray;
                _cursor[1].Size = new SizeF(4, 8);
            }
            base.Draw(offset);
        }
    }
}
