/*
 * Shows the local time as 24-hour HH:mm text, refreshed on each Draw while visible.
 */
using GTA.UI;
using System;
using System.Drawing;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    public class Clock : InteractiveContainerElement
    {
        private TextElement _timeText;

        public Clock(PointF position, SizeF scale)
        {
            InteractiveContainerElement tempGroup = new InteractiveContainerElement();
            tempGroup.Position = position;
            // The inner group is this element's Size scaled by scale.
            tempGroup.Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height);
            tempGroup.Centered = false;
            float originalFontSize = Size.Height * 0.060f;
            float intendedFontSize = tempGroup.Size.Height * 0.9f;
            // Sizes the text to 90% of the group height, taking the unscaled font as 6% of Size's
            // height; a scale height of 0.05 gives 0.045 / 0.06 = 0.75.
            float fontScale = intendedFontSize / originalFontSize;
            _timeText = new TextElement("00:00", new PointF(tempGroup.Size.Width / 2, (tempGroup.Size.Height - intendedFontSize) / 2),
                fontScale * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Center);
            tempGroup.Items.Add(_timeText);
            Items.Add(tempGroup);
        }

        public override void Draw(SizeF offset)
        {
            if (Visible)
            {
                _timeText.Caption = DateTime.Now.ToString("HH:mm");
                base.Draw(offset);
            }
        }
    }
}
