/*
 * A clickable labelled checkbox. A click toggles Checked, whose setter swaps which of two tick-box
 * sprites is enabled and raises CheckboxChanged only when the value really changes.
 */
using GTA;
using GTA.UI;
using System;
using System.Drawing;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    public class CheckBoxItem : InteractiveContainerElement
    {
        private bool _checked;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the same value does nothing, so no event fires.
                if (_checked != value)
                {
                    _checked = value;
                    Update();
                    if (CheckboxChanged != null)
                        CheckboxChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CheckboxChanged;

        private const int ICON_SIZE = 40;
        protected internal Sprite checkedSprite = new Sprite("commonmenu", "shop_box_tick",
            new SizeF(ICON_SIZE, ICON_SIZE), PointF.Empty);
        protected internal Sprite uncheckedSprite = new Sprite("commonmenu", "shop_box_blank",
            new SizeF(ICON_SIZE, ICON_SIZE), PointF.Empty);
        private TextElement _itemText;

        public CheckBoxItem(PointF position, string title, bool check)
            : base(position, new SizeF(), Color.Transparent, true)
        {
            Centered = false;
            Checked = check;
            // The label starts 32 px from the left, slightly overlapping the right edge of the 40
            // px icon.
            _itemText = new TextElement(title, new PointF(ICON_SIZE - 8, 7), 0.5f * Config.LanguageFontAdjust,
                Color.White, Config.CommonTextFont, Alignment.Left);
            // The click area covers the icon plus the label width plus 5 px, and is one icon high.
            Size = new SizeF(_itemText.Width + ICON_SIZE + 5, ICON_SIZE);
            Items.Add(_itemText);
            Items.Add(checkedSprite);
            Items.Add(uncheckedSprite);
            // Needed when check is false: that value matches the default, so the Checked setter
            // skipped Update and the sprites were not yet set.
            Update();
            OnClick += CheckBox_OnClick;
        }

        private void CheckBox_OnClick(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            Toggle();
        }

        private void Toggle()
        {
            Checked = !Checked;
        }

        private void Update()
        {
            if (Checked)
            {
                checkedSprite.Enabled = true;
                uncheckedSprite.Enabled = false;
            }
            else
            {
                checkedSprite.Enabled = false;
                uncheckedSprite.Enabled = true;
            }
        }
    }
}
