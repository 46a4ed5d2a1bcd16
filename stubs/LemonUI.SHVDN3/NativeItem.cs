// Stand-in for LemonUI (SHVDN3 flavour): the menu items (plain, checkbox, list and submenu), each drawing its row
// through the GTA.UI stand-in.
using System;
using System.Drawing;
using GTA.UI;
using Font = GTA.UI.Font;
using LemonUI.Elements;

namespace LemonUI.Menus
{
    /// <summary>Handles a change of a list item's value.</summary>
    public delegate void ItemChangedEventHandler<T>(object sender, ItemChangedEventArgs<T> e);

    /// <summary>The new value of a list item.</summary>
    public class ItemChangedEventArgs<T> : EventArgs
    {
        /// <summary>The value at <paramref name="index"/>.</summary>
        public ItemChangedEventArgs(T obj, int index)
        {
            Object = obj;
            Index = index;
        }

        /// <summary>The new value.</summary>
        public T Object { get; set; }

        /// <summary>Its index.</summary>
        public int Index { get; }
    }

    /// <summary>A menu row with a title, an optional alt title on the right and optional badges.</summary>
    public class NativeItem
    {
        internal static readonly Color DisabledColor = Color.FromArgb(163, 159, 148);
        private static readonly SizeF badgeSize = new SizeF(20, 20);

        /// <summary>An item with a title.</summary>
        public NativeItem(string title) : this(title, "")
        {
        }

        /// <summary>An item with a title and the description shown while it is selected.</summary>
        public NativeItem(string title, string description)
        {
            Title = title;
            Description = description;
        }

        /// <summary>Raised when the item is activated while enabled.</summary>
        public event EventHandler Activated;

        /// <summary>Text on the left.</summary>
        public string Title { get; set; }

        /// <summary>Text on the right.</summary>
        public string AltTitle { get; set; } = "";

        /// <summary>Shown under the menu while the item is selected.</summary>
        public string Description { get; set; }

        /// <summary>A disabled item is greyed and ignores activation and left/right.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Badge left of the title, or null.</summary>
        public ScaledTexture LeftBadge { get; set; }

        /// <summary>Badge at the right end, or null.</summary>
        public ScaledTexture RightBadge { get; set; }

        internal virtual void Activate(NativeMenu menu) => Activated?.Invoke(this, EventArgs.Empty);

        internal virtual void GoLeft()
        {
        }

        internal virtual void GoRight()
        {
        }

        /// <summary>Draws the row at <paramref name="at"/>: badges, title, alt title and what DrawValue adds.</summary>
        internal void Draw(PointF at, bool selected)
        {
            Color color = !Enabled ? DisabledColor : selected ? Color.Black : Color.WhiteSmoke;
            float left = at.X + 8, right = at.X + NativeMenu.Width - 4;
            LeftBadge?.Draw(new PointF(at.X + 3, at.Y + 3), badgeSize);
            if (LeftBadge != null)
                left += 24;
            new TextElement(Title, new PointF(left, at.Y + 3), 0.35f, color, Font.ChaletLondon).Draw();
            if (RightBadge != null)
            {
                right -= 20;
                RightBadge.Draw(new PointF(right, at.Y + 3), badgeSize);
            }
            right = DrawValue(right, at.Y, color);
            if (!string.IsNullOrEmpty(AltTitle))
                new TextElement(AltTitle, new PointF(right - 4, at.Y + 3), 0.35f, color, Font.ChaletLondon, Alignment.Right).Draw();
        }

        /// <summary>Draws the item's value left of <paramref name="right"/>; returns the space's new right edge.</summary>
        internal virtual float DrawValue(float right, float y, Color color) => right;
    }

    /// <summary>An item with a checkbox that activation toggles.</summary>
    public class NativeCheckboxItem : NativeItem
    {
        private bool isChecked;

        /// <summary>A checkbox item, checked or not.</summary>
        public NativeCheckboxItem(string title, string description, bool check) : base(title, description)
        {
            isChecked = check;
        }

        /// <summary>Raised when Checked changes.</summary>
        public event EventHandler CheckboxChanged;

        /// <summary>The checkbox state.</summary>
        public bool Checked
        {
            get => isChecked;
            set
            {
                if (value == isChecked)
                    return;
                isChecked = value;
                CheckboxChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override void Activate(NativeMenu menu)
        {
            Checked = !Checked;
            base.Activate(menu);
        }

        internal override float DrawValue(float right, float y, Color color)
        {
            new Sprite("commonmenu", Checked ? "shop_box_tick" : "shop_box_blank", new SizeF(20, 20), new PointF(right - 20, y + 3)).Draw();
            return right - 34;
        }
    }

    /// <summary>An item that shows one of its values; left and right change it, wrapping.</summary>
    public class NativeListItem<T> : NativeItem
    {
        private readonly T[] items;
        private int index;

        /// <summary>A list item of <paramref name="objs"/>, the first selected.</summary>
        public NativeListItem(string title, string description, params T[] objs) : base(title, description)
        {
            items = objs;
            index = objs.Length > 0 ? 0 : -1;
        }

        /// <summary>Raised when SelectedIndex changes.</summary>
        public event ItemChangedEventHandler<T> ItemChanged;

        /// <summary>Index of the shown value; setting an index outside the values throws.</summary>
        public int SelectedIndex
        {
            get => index;
            set
            {
                if (value < 0 || value >= items.Length)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (value == index)
                    return;
                index = value;
                ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(items[value], value));
            }
        }

        internal override void GoLeft()
        {
            if (items.Length > 0)
                SelectedIndex = (index - 1 + items.Length) % items.Length;
        }

        internal override void GoRight()
        {
            if (items.Length > 0)
                SelectedIndex = (index + 1) % items.Length;
        }

        internal override float DrawValue(float right, float y, Color color)
        {
            if (index < 0)
                return right;
            TextElement text = new TextElement($"< {items[index]} >", new PointF(right - 4, y + 3), 0.35f, color, Font.ChaletLondon, Alignment.Right);
            text.Draw();
            return right - 8 - text.Width;
        }
    }

    /// <summary>An item that opens a submenu and hides the menu it is in.</summary>
    public class NativeSubmenuItem : NativeItem
    {
        private readonly NativeMenu submenu;

        internal NativeSubmenuItem(NativeMenu menu, NativeMenu parent) : base(menu.Title, menu.Description)
        {
            submenu = menu;
            menu.Parent = parent;
            AltTitle = ">>>";
        }

        internal override void Activate(NativeMenu menu)
        {
            menu.Visible = false;
            submenu.Visible = true;
            base.Activate(menu);
        }
    }
}
