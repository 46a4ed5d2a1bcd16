// Stand-in for LemonUI (SHVDN3 flavour): the menu, read from the frontend controls and drawn through the GTA.UI
// stand-in as a column 431 wide with 38 px rows on a 1080-high screen, scaled to the 1280x720 canvas.
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.UI;
using Font = GTA.UI.Font;
using LemonUI.Elements;

namespace LemonUI.Menus
{
    /// <summary>How the banner and title are shown.</summary>
    public enum HeaderBehavior
    {
        /// <summary>The banner and title are drawn.</summary>
        AlwaysShow,
        /// <summary>Banner and title are not drawn; their space stays free for a header of the caller's own.</summary>
        ForceHidden,
    }

    /// <summary>A menu of items; one item is selected.</summary>
    public class NativeMenu : IProcessable
    {
        /// <summary>
        /// The library lays menus out on a 1080-high screen; drawing scales that to the 720-high canvas.
        /// </summary>
        internal const float ToCanvas = 720f / 1080f;
        internal const float Width = 431f * ToCanvas;
        internal const float RowHeight = 38f * ToCanvas;
        private bool visible;
        private bool justShown;
        private int index;
        private int first;

        /// <summary>A menu with a title and a subtitle.</summary>
        public NativeMenu(string title, string subtitle) : this(title, subtitle, "")
        {
        }

        /// <summary>A menu with a title, a subtitle and the description its submenu item shows.</summary>
        public NativeMenu(string title, string subtitle, string description)
        {
            Title = title;
            Subtitle = subtitle;
            Description = description;
        }

        /// <summary>Text on the banner.</summary>
        public string Title { get; set; }

        /// <summary>Text of the bar under the banner; empty hides the bar.</summary>
        public string Subtitle { get; set; }

        /// <summary>Description of the item that opens this menu.</summary>
        public string Description { get; set; }

        /// <summary>No effect: the stand-in screen has no safe zone.</summary>
        public bool SafeZoneAware { get; set; } = true;

        /// <summary>Rows shown at once; the rows scroll with the selection.</summary>
        public int MaxItems { get; set; } = 10;

        /// <summary>How the banner and title are shown.</summary>
        public HeaderBehavior HeaderBehavior { get; set; }

        /// <summary>Top-left corner of the menu, from the aligned screen edge.</summary>
        public PointF Offset { get; set; }

        /// <summary>The screen edge the menu sits at: Right, else left.</summary>
        public Alignment Alignment { get; set; } = Alignment.Left;

        /// <summary>The banner, 431x107.</summary>
        public ScaledTexture Banner { get; set; } = new ScaledTexture("commonmenu", "interaction_bgd") { Size = new SizeF(431f, 107f) };

        /// <summary>The items.</summary>
        public List<NativeItem> Items { get; } = new List<NativeItem>();

        /// <summary>The menu that Back shows; set by AddSubMenu.</summary>
        public NativeMenu Parent { get; set; }

        /// <summary>Index of the selected item, -1 when there are none.</summary>
        public int SelectedIndex => Items.Count == 0 ? -1 : Math.Min(index, Items.Count - 1);

        /// <summary>The selected item, or null.</summary>
        public NativeItem SelectedItem => Items.Count == 0 ? null : Items[SelectedIndex];

        /// <summary>Whether the menu is shown and reads input; a menu just shown reads input from its next Process on.</summary>
        public bool Visible
        {
            get => visible;
            set
            {
                justShown |= value && !visible;
                visible = value;
            }
        }

        /// <summary>Adds an item.</summary>
        public void Add(NativeItem item) => Items.Add(item);

        /// <summary>Adds an item that opens <paramref name="menu"/>, whose Back comes back here.</summary>
        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            NativeSubmenuItem item = new NativeSubmenuItem(menu, this);
            Add(item);
            return item;
        }

        /// <summary>Selects the previous item, wrapping to the last.</summary>
        public void GoUp() => Move(-1);

        /// <summary>Selects the next item, wrapping to the first.</summary>
        public void GoDown() => Move(1);

        /// <summary>Moves the selected item's value back, when enabled.</summary>
        public void GoLeft()
        {
            if (SelectedItem?.Enabled == true)
                SelectedItem.GoLeft();
        }

        /// <summary>Moves the selected item's value on, when enabled.</summary>
        public void GoRight()
        {
            if (SelectedItem?.Enabled == true)
                SelectedItem.GoRight();
        }

        /// <summary>Activates the selected item, when enabled.</summary>
        public void Select()
        {
            if (SelectedItem?.Enabled == true)
                SelectedItem.Activate(this);
        }

        /// <summary>Hides the menu and shows its parent, if any.</summary>
        public void Back()
        {
            Visible = false;
            if (Parent != null)
                Parent.Visible = true;
        }

        /// <summary>Reads the frontend controls, then draws the menu if it is still visible.</summary>
        public void Process()
        {
            if (!Visible)
                return;
            if (justShown)
                justShown = false;
            else if (Game.IsControlJustPressed(Control.FrontendUp))
                GoUp();
            else if (Game.IsControlJustPressed(Control.FrontendDown))
                GoDown();
            else if (Game.IsControlJustPressed(Control.FrontendLeft))
                GoLeft();
            else if (Game.IsControlJustPressed(Control.FrontendRight))
                GoRight();
            else if (Game.IsControlJustPressed(Control.FrontendAccept))
                Select();
            else if (Game.IsControlJustPressed(Control.FrontendCancel))
                Back();
            if (Visible)
                Draw();
        }

        private void Move(int step)
        {
            if (Items.Count > 0)
                index = (SelectedIndex + step + Items.Count) % Items.Count;
        }

        private void Draw()
        {
            float x = Alignment == Alignment.Right ? GTA.UI.Screen.Width - Width - Offset.X * ToCanvas : Offset.X * ToCanvas;
            float y = Offset.Y * ToCanvas;
            if (HeaderBehavior != HeaderBehavior.ForceHidden)
            {
                Banner.Draw(new PointF(x, y), new SizeF(Banner.Size.Width * ToCanvas, Banner.Size.Height * ToCanvas));
                new TextElement(Title, new PointF(x + Width / 2, y + 20), 1.1f, Color.White, Font.HouseScript, Alignment.Center).Draw();
            }
            y += Banner.Size.Height * ToCanvas;
            if (!string.IsNullOrEmpty(Subtitle))
            {
                new ContainerElement(new PointF(x, y), new SizeF(Width, RowHeight), Color.Black).Draw();
                new TextElement(Subtitle, new PointF(x + 8, y + 6), 0.35f, Color.WhiteSmoke, Font.ChaletLondon).Draw();
                y += RowHeight;
            }
            int rows = Math.Min(MaxItems, Items.Count), selected = SelectedIndex;
            if (rows <= 0)
                return;
            first = Math.Max(Math.Max(0, Math.Min(Math.Min(first, selected), Items.Count - rows)), selected - rows + 1);
            new ContainerElement(new PointF(x, y), new SizeF(Width, RowHeight * rows), Color.FromArgb(160, 0, 0, 0)).Draw();
            new ContainerElement(new PointF(x, y + RowHeight * (selected - first)), new SizeF(Width, RowHeight), Color.FromArgb(240, 240, 240)).Draw();
            for (int i = 0; i < rows; i++)
                Items[first + i].Draw(new PointF(x, y + RowHeight * i), first + i == selected);
            string description = Items[selected].Description;
            if (!string.IsNullOrEmpty(description))
            {
                TextElement text = new TextElement(description, new PointF(x + 6, y + RowHeight * rows + 8), 0.35f, Color.WhiteSmoke, Font.ChaletLondon) { WrapWidth = Width - 16 };
                new ContainerElement(new PointF(x, y + RowHeight * rows + 4), new SizeF(Width, 10 + 18 * (float)Math.Ceiling(text.Width / (Width - 16))), Color.FromArgb(160, 0, 0, 0)).Draw();
                text.Draw();
            }
        }
    }
}
