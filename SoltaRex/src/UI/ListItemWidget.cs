/*
 * Shows a left/right selector: a bar with arrow sprites over grey backgrounds and a centred
 * caption holding the current entry of ItemList. A click on the left or right half, or the Left or
 * Right key, steps Index down or up and wraps around the list. When the entry changes, the caption
 * updates and OnListChanged fires. Hovering tints the arrow background on the side the cursor
 * entered with HoverColor, and leaving resets it to grey.
 */
using GTA.UI;
using SoltaRex.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    public class ListItemWidget : InteractiveContainerElement
    {
        private TextElement _itemText;
        private Sprite _arrowLeft;
        private Sprite _arrowRight;
        private ContainerElement _arrowLeftBkg;
        private ContainerElement _arrowRightBkg;
        /// <summary>
        /// Raw counter that carries a large offset; it is read only through Index, which reduces it
        /// modulo the list size.
        /// </summary>
        private int _index;
        private List<object> _items;

        public event EventHandler OnListChanged;

        public int Index
        {
            get => ItemList.Count > 0 ? _index % ItemList.Count : 0;
            set
            {
                if (ItemList.Count > 0)
                {
                    int before = Index;
                    // The offset is the largest multiple of Count not above 100000000, so negative
                    // steps still wrap. Example: Count 3 gives a base of 99999999, so a value of
                    // -1 reads back as 2 and a value of 3 reads back as 0.
                    _index = 100000000 - (100000000 % ItemList.Count) + value;
                    _itemText.Caption = ItemList[Index].ToString();
                    if (before != Index)
                        OnListChanged?.Invoke(this, null);
                }
                else
                {
                    // An empty list clears the caption but keeps the counter and raises no event.
                    _itemText.Caption = Utils.Format(Strings.Empty);
                }
            }
        }

        public List<object> ItemList
        {
            get => _items;
            set
            {
                // From here Index is read against the new list, so "raised" takes the old raw
                // counter modulo the new count.
                _items = value;
                // Resets to the first entry; OnListChanged is raised once, by the Index setter
                // when the entry changes, or here when it did not.
                bool raised = Index != 0;
                Index = 0;
                if (!raised)
                    OnListChanged?.Invoke(this, null);
            }
        }

        public Color HoverColor = Color.Transparent;

        /// <summary>
        /// Each axis is raised to at least 30 pixels, the arrow size.
        /// </summary>
        public ListItemWidget(PointF position, SizeF size, List<object> items, int index = 0) : base(position, size)
        {
            SizeF widgetSize = new SizeF(30, 30);
            if (Size.Width > 30)
            {
                widgetSize.Width = Size.Width;
            }
            if (Size.Height > 30)
            {
                widgetSize.Height = Size.Height;
            }
            Size = widgetSize;

            _items = items;

            SizeF arrowSize = new SizeF(30, 30);
            // Layout: the left arrow sits at X 30 inside a 90-wide background starting at 0. The
            // right arrow sits at Width-60 inside a background starting at Width-90. Example: a
            // width of 300 puts the right background at 210 to 300 and its arrow at 240.
            _arrowLeft = new Sprite("commonmenu", "arrowleft", arrowSize, new PointF(arrowSize.Width * 1, 0));
            _arrowRight = new Sprite("commonmenu", "arrowright", arrowSize, new PointF(Size.Width - arrowSize.Width * 2, 0));
            _arrowLeftBkg = new ContainerElement(PointF.Empty, new SizeF(_arrowLeft.Size.Width * 3, _arrowLeft.Size.Height), Color.Gray);
            _arrowRightBkg = new ContainerElement(new PointF(Size.Width - _arrowRight.Size.Width * 3, 0), new SizeF(_arrowRight.Size.Width * 3, _arrowRight.Size.Height), Color.Gray);
            _itemText = new TextElement("", new PointF(Size.Width / 2, 0), 0.8f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Center);
            // Children draw in list order, so the backgrounds go first and the arrows and caption
            // appear over them.
            Items.Add(_arrowLeftBkg);
            Items.Add(_arrowRightBkg);
            Items.Add(_arrowLeft);
            Items.Add(_itemText);
            Items.Add(_arrowRight);

            // Runs before any outside OnListChanged handler can be attached, so here it only sets
            // the caption.
            Index = index;

            OnClick += ListItemWidget_OnClick;
            OnEnter += ListItemWidget_OnEnter;
            OnExit += ListItemWidget_OnExit;
            OnKeyPressed += ListItemWidget_OnKeyPress;
        }

        /// <summary>
        /// The side is chosen once, when the cursor enters. A relative X of exactly 0.5, or one
        /// outside 0 to 1, tints neither background.
        /// </summary>
        private void ListItemWidget_OnEnter(object sender, EventArgs e)
        {
            PointF relMousePos = RelativeMousePosition();
            if (relMousePos.X < 0.5 && relMousePos.X > 0)
            {
                _arrowLeftBkg.Color = HoverColor;
            }
            else if (relMousePos.X > 0.5 && relMousePos.X < 1)
            {
                _arrowRightBkg.Color = HoverColor;
            }
        }

        private void ListItemWidget_OnExit(object sender, EventArgs e)
        {
            _arrowLeftBkg.Color = Color.Gray;
            _arrowRightBkg.Color = Color.Gray;
        }

        private void ListItemWidget_OnClick(InteractiveContainerElement element, PointF relMousePos, bool rightButton)
        {
            // A click at exactly 0.5 counts as the right half.
            if (relMousePos.X < 0.5)
            {
                --Index;
            }
            else
            {
                ++Index;
            }
        }

        /// <summary>
        /// Return and Escape reach this handler but do not change the index.
        /// </summary>
        private void ListItemWidget_OnKeyPress(InteractiveContainerElement element, Keys keyPressed)
        {
            if (keyPressed == Keys.Left)
            {
                --Index;
            }
            else if (keyPressed == Keys.Right)
            {
                ++Index;
            }
        }

        /// <summary>
        /// The base constructor assigns Enabled before these fields exist, hence the null checks.
        /// As a result, the caption keeps the white colour from the constructor until Enabled is
        /// assigned again, after which enabled text and arrows are black.
        /// </summary>
        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                if (_itemText != null)
                    _itemText.Color = Enabled ? Color.Black : DisabledTextColor;
                if (_arrowLeft != null)
                    _arrowLeft.Color = Enabled ? Color.Black : DisabledBackgroundColor;
                if (_arrowRight != null)
                    _arrowRight.Color = Enabled ? Color.Black : DisabledBackgroundColor;
            }
        }
    }
}
