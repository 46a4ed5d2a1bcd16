/*
 * A clickable caption box that recolors itself on hover and when disabled, and briefly enlarges
 * its text while pressed. Hover enter and exit, the Enabled setter and outside callers all go
 * through UpdateColors, which picks the background and text colors from the public color fields.
 */
using GTA.UI;
using System.Drawing;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    internal class Button : InteractiveContainerElement
    {
        private TextElement _itemText;

        public Color TextColor = Color.White;
        public Color HoverColor = Color.Transparent;
        public Color HoverTextColor = Color.Black;
        public Color BackgroundColor = Color.Transparent;

        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                // Reapplies the colors so a disabled button switches to the disabled pair at once
                // and gets its hover state back when re-enabled.
                UpdateColors(Hovered);
            }
        }

        public Button(PointF position, SizeF size, string caption, Color color)
            : base(position, size, color, true)
        {
            float fontScale = 0.5f;
            // Small buttons scale the font with their height, so a height of 24 gives 0.24 instead
            // of 0.5.
            if (size.Height < 30)
                fontScale = size.Height / 100.0f;
            // The upper-cased caption sits at the horizontal centre, 20% down from the top.
            _itemText = new TextElement(caption.ToUpper(), new PointF(Size.Width * 0.5f, Size.Height * 0.2f),
                fontScale, TextColor, Config.ButtonFont, Alignment.Center);
            // Kept apart from Color so that UpdateColors can restore it after hover.
            BackgroundColor = color;
            Color = BackgroundColor;
            Items.Add(_itemText);
            OnEnter += Button_OnEnter;
            OnExit += Button_OnExit;
            OnClick += Button_OnClick;
            OnRelease += Button_OnRelease;
        }

        private void Button_OnEnter(object sender, System.EventArgs e)
        {
            UpdateColors(true);
        }

        private void Button_OnExit(object sender, System.EventArgs e)
        {
            UpdateColors(false);
        }

        private void Button_OnClick(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            if (_itemText != null)
            {
                // Grows the text while pressed; the release handler takes the same 0.05 back.
                _itemText.Scale += 0.05f;
            }
        }

        private void Button_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            if (_itemText != null)
            {
                _itemText.Scale += -0.05f;
            }
        }

        public void UpdateColors(bool hoverColors = false)
        {
            Color bgColor = BackgroundColor;
            Color txtColor = TextColor;
            if (hoverColors)
            {
                bgColor = HoverColor;
                txtColor = HoverTextColor;
            }

            // Disabled colors take priority over hover colors.
            Color = Enabled ? bgColor : DisabledBackgroundColor;
            if (_itemText != null)
                _itemText.Color = Enabled ? txtColor : DisabledTextColor;
        }
    }
}
