/*
 * Draws a bottom-left overlay with the current road slope and wind readings. The constructor
 * builds a fixed tree: one outer container placed inside the screen safe zone. It holds a slope
 * box and a wind box, both in the right 28% of that container; each box holds text elements, and
 * the wind box also holds an arrow sprite. The Slope, WindSpeed and WindDirection setters only
 * rewrite the captions, colors and rotation of those elements, and Update draws the tree with
 * whatever values were last set. Several elements start disabled and switch on with the first
 * value that concerns them.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using SoltaRex.Properties;

namespace SoltaRex.UI
{
	public class EnvironmentHUD: InteractiveContainerElement
	{

        /// <summary>
        /// Held as fields so the setters can change captions after the constructor has added the
        /// elements to their boxes.
        /// </summary>
        TextElement _windSpeed;
        TextElement _windSpeedUnits;
        TextElement _windSpeedLabel;
        TextElement _currentSlope;
        TextElement _currentSlopeUnits;
        TextElement _currentSlopeLabel;
        CustomSprite _windSockIcon; 
        
        public EnvironmentHUD(SizeF scale)
        {
            Centered = false;

            SizeF containerSize = new SizeF(
                Size.Width * scale.Width,
                Size.Height * scale.Height);


            InteractiveContainerElement container = new InteractiveContainerElement();
            // Half of the unused screen fraction becomes the margin. For example, a safe zone of
            // 0.9 gives 0.05, which puts the container at 5% of the width and at 82.5% - 5% =
            // 77.5% of the height.
            float hudOffsetX = (1 - Function.Call<float>(Hash.GET_SAFE_ZONE_SIZE)) / 2; //calc position inside the HUD safe zone
            container.Position = new PointF(Size.Width * hudOffsetX, Size.Height * 0.825f - Size.Height * hudOffsetX);
            container.Size = containerSize;
            container.Centered = false;



            InteractiveContainerElement windContainer = new InteractiveContainerElement(
                PointF.Empty, 
                new SizeF(container.Size.Width * 0.28f, container.Size.Height * 0.24f), 
                Color.Transparent );
            // Both boxes start at 72% of the outer width and span its last 28%. Slope sits at the
            // top and wind at 71.5% of the height, so the 24%-high wind box ends at 95.5%, just
            // inside the container.
            windContainer.Position = new PointF(container.Size.Width * 0.72f, container.Size.Height * 0.715f);
            windContainer.Centered = false;

            InteractiveContainerElement slopeContainer = new InteractiveContainerElement(
                PointF.Empty,
                new SizeF(container.Size.Width * 0.28f, container.Size.Height * 0.24f), 
                Color.Transparent);
            slopeContainer.Position = new PointF(container.Size.Width * 0.72f, 0);
            slopeContainer.Centered = false;


            _windSpeed = new GTA.UI.TextElement(
                "",
                new PointF(windContainer.Size.Width * 0.64f, windContainer.Size.Height * 0.24f),
                0.6f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true, 
                true
            );  

            _currentSlope = new GTA.UI.TextElement(
                "",
                new PointF(slopeContainer.Size.Width * 0.80f , slopeContainer.Size.Height * 0.2f),
                0.6f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                true
            );

            _windSpeedUnits = new GTA.UI.TextElement(
                "",
                new PointF(windContainer.Size.Width, windContainer.Size.Height * 0.62f),
                0.25f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                true
            );

            _currentSlopeUnits = new GTA.UI.TextElement(
                "%",
                new PointF(slopeContainer.Size.Width, slopeContainer.Size.Height * 0.50f),
                0.3f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                true
            );
            // Hidden until the first Slope assignment, so a "%" never shows beside an empty value.
            _currentSlopeUnits.Enabled = false;

            _windSpeedLabel = new GTA.UI.TextElement(
                Utils.Format(Strings.Wind),
                new PointF(windContainer.Size.Width * 0.64f, windContainer.Size.Height * 0f),
                0.2f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                true
            );
            // Stays hidden until WindSpeed is first set.
            _windSpeedLabel.Enabled = false;

            _currentSlopeLabel = new GTA.UI.TextElement(
                "",
                new PointF(slopeContainer.Size.Width, slopeContainer.Size.Height * 0f),
                0.2f * Config.LanguageFontAdjust,
                Color.White,
                Config.HUDMagnitudesFont,
                GTA.UI.Alignment.Right,
                true,
                true
            );

            _windSockIcon = new CustomSprite(
                @"Scripts\mod_textures\wind_arrow.png",
                new SizeF(16,16),
                new PointF(windContainer.Size.Width *0.65f, windContainer.Size.Height * 0f),
                Color.FromArgb(255, 255, 255, 255) //we always use white, modification for color will be done by blending parameter
            );
            // Enabled only through the Visible setter, which ties the arrow to the HUD's
            // visibility.
            _windSockIcon.Enabled = false;


            windContainer.Items.Add(_windSpeed);
            windContainer.Items.Add(_windSpeedUnits);
            windContainer.Items.Add(_windSpeedLabel);

            slopeContainer.Items.Add(_currentSlope);
            slopeContainer.Items.Add(_currentSlopeUnits);
            slopeContainer.Items.Add(_currentSlopeLabel);

            windContainer.Items.Add(_windSockIcon);
            
            container.Items.Add(windContainer);
            container.Items.Add(slopeContainer);

            this.Items.Add(container);
        }

        /// <summary>
        /// Copies visibility to the arrow sprite's Enabled flag as well; the text elements rely on
        /// the base visibility alone.
        /// </summary>
        override public bool Visible
        {
            get { return base.Visible; }
            set 
            {
                _windSockIcon.Enabled = value;
                base.Visible = value;
            }
        }

        public float Slope {
            set {
                // The value is a fraction shown as a whole percent. The cast truncates toward
                // zero, so 0.079 shows 7, and -0.009 becomes 0 and is labelled flat.
                float percentageSlope = value * 100;
                _currentSlope.Caption = ((Int32)percentageSlope).ToString();

                if ((Int32)percentageSlope > 0)
                {
                    _currentSlopeLabel.Caption = Utils.Format(Strings.Uphill);
                }
                else if ((Int32)percentageSlope < 0)
                {
                    _currentSlopeLabel.Caption = Utils.Format(Strings.Downhill);
                }
                else
                {
                    _currentSlopeLabel.Caption = Utils.Format(Strings.Flat);
                }

                // Only climbs get warning colors: 3-5% orange, 6-11% orange-red, and 12% and up
                // dark red; for example 0.075 becomes 7 and turns OrangeRed. Any descent, however
                // steep, stays white.
                if ((Int32)percentageSlope >= 3 && (Int32)percentageSlope < 6)
                    _currentSlope.Color = Color.Orange;
                else if ((Int32)percentageSlope >= 6 && (Int32)percentageSlope < 12)
                    _currentSlope.Color = Color.OrangeRed;
                else if ((Int32)percentageSlope >= 12)
                    _currentSlope.Color = Color.DarkRed;
                else
                    _currentSlope.Color = Color.White;
                _currentSlopeUnits.Enabled = true;
            } 
        }

        public float WindSpeed { set { 
                // Input is taken as km/h and in imperial mode is scaled by Utils.KM_TO_MILES
                // first. Math.Round uses banker's rounding by default, so 12.5 shows 12 and 13.5
                // shows 14.
                if (Config.Imperial)
                {
                    float windSpeedMilesHour = Utils.KM_TO_MILES * value;
                    _windSpeed.Caption = ((Int32)Math.Round(windSpeedMilesHour)).ToString();
                    _windSpeedUnits.Caption = "Mph"; 
                }
                else
                {
                    _windSpeed.Caption = ((Int32)Math.Round(value)).ToString();
                    _windSpeedUnits.Caption = "Kph"; 
                } 
                // The units and the wind label appear only once a speed has been written.
                _windSpeedUnits.Enabled = true;
                _windSpeedLabel.Enabled = true;
            } 
        }
        
        public float WindDirection { set { _windSockIcon.Rotation = Utils.RadToDeg(value); } }
        
        
        /// <summary>
        /// Draws the whole tree through the base element; unlike WorkoutHUD.Update, it draws
        /// without checking Visible itself.
        /// </summary>
        public void Update()
        {
            this.Draw();
        }

    }

}
