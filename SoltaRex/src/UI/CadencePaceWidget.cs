/*
 * Animates a dot around an ellipse that fills the widget at a given cadence, with one cursor below
 * and one above the ellipse that light as the dot passes them. The Cadence setter turns
 * revolutions per minute into degrees per millisecond. Draw runs every frame, derives the dot's
 * angle from the riding time and looks up the precomputed sine and cosine for that whole degree.
 * It then colors the nearby cursor green when Compliant is set, or red otherwise.
 */
using GTA.UI;
using System;
using System.Drawing;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    internal class CadencePaceWidget : InteractiveContainerElement
    {
        private SizeF _widgetSize;
        private Sprite _spinningDot;
        private short _positionAngle;
        private byte _cadence;
        private ContainerElement[] _cursor;
        /// <summary>
        /// Lookup tables indexed by whole degree, 0 to 359, filled once in the constructor.
        /// </summary>
        private double[] _sinTable;
        private double[] _cosTable;
        private double _angleDelta;

        public bool Compliant;

        public CadencePaceWidget(PointF position, SizeF size)
        {
            _sinTable = new double[360];
            _cosTable = new double[360];
            ComputeSinCosTable();
            _cursor = new ContainerElement[2];
            _widgetSize = size;
            InteractiveContainerElement tempGroup = new InteractiveContainerElement();
            tempGroup.Position = position;
            tempGroup.Size = size;
            tempGroup.Centered = false;
            _spinningDot = new Sprite("pilotschool", "medaldot_32", new SizeF(32, 32), PointF.Empty);
            _spinningDot.Centered = true;
            tempGroup.Items.Add(_spinningDot);
            // Cursor 0 sits 8 px below the widget's bottom edge and cursor 1 sits 8 px above its
            // top, both horizontally centred.
            _cursor[0] = new ContainerElement(new PointF(_widgetSize.Width / 2.0f,
                _widgetSize.Height + 8),
                new SizeF(4, 8),
                Color.White);
            _cursor[1] = new ContainerElement(new PointF(_widgetSize.Width / 2.0f, -8),
                new SizeF(4, 8),
                Color.White);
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
                // Degrees per millisecond, computed as cadence / 60 revolutions per second, times
                // 360, divided by 1000; a cadence of 60 gives 0.36, one lap per second.
                _angleDelta = _cadence / 60.0 * 360.0 / 1000.0;
            }
        }

        public override void Draw(SizeF offset)
        {
            // Stays within 0 to 359 while riding time is not negative, so it indexes the tables
            // directly. At 0.36 deg/ms, 2500 ms gives 900 mod 360 = 180.
            _positionAngle = (short)((_angleDelta * DataTransceiver.RidingTime_ms) % 360);
            float xOffset = _widgetSize.Width / 2.0f;
            float yOffset = _widgetSize.Height / 2.0f;
            float xEllipsis = _widgetSize.Width / 2;
            float yEllipsis = _widgetSize.Height / 2;
            // The ellipse is centred in the widget, with half the width and half the height as
            // radii. At 180 degrees cos is -1, which puts the dot at x = 0, the left edge, at
            // mid-height.
            _spinningDot.Position = new PointF(
                (float)(xOffset * _cosTable[_positionAngle]) + xEllipsis,
                (float)(yOffset * _sinTable[_positionAngle]) + yEllipsis);
            // Screen y grows downward, so 30 to 150 degrees is the lower arc near cursor 0, and
            // 240 to 300 degrees is the upper arc near cursor 1.
            if (_positionAngle < 150 && _positionAngle > 30)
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
            else if (_positionAngle < 300 && _positionAngle > 240)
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
                _cursor[0].Color = Color.DarkGray;
                _cursor[0].Size = new SizeF(4, 8);
                _cursor[1].Color = Color.DarkGray;
                _cursor[1].Size = new SizeF(4, 8);
            }
            base.Draw(offset);
        }

        private void ComputeSinCosTable()
        {
            for (int a = 0; a < 360; a++)
            {
                _sinTable[a] = Math.Sin(a * (Math.PI / 180.0));
                _cosTable[a] = Math.Cos(a * (Math.PI / 180.0));
            }
        }
    }
}
