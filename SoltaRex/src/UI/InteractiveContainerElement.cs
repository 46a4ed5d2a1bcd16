/*
 * Draws a rectangle with the native DRAW_RECT call, holds child elements that are placed relative
 * to it, and routes mouse and controller input down that tree. Each Draw or ScaledDraw pass stores
 * the element's normalized screen centre and size. ProcessMouse uses those stored values to set
 * Hovered, and HandleControl uses them to turn the cursor into box-relative coordinates, so input
 * depends on a draw having run first. Subclasses and owners react through the click, release, key,
 * enter, exit and close events. Key routing is gated by the private _interactive flag, which Open
 * clears and the Visible setter re-arms after a delay.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    /// <summary>
    /// Hover, click and key routing reach only children that are themselves
    /// InteractiveContainerElement; other IElement children are only drawn.
    /// </summary>
    public class InteractiveContainerElement : IElement
    {
        public string DbgString = "";

        /// <summary>
        /// relPos is the cursor relative to the element's box, with 0,0 at the top-left corner and
        /// 1,1 at the bottom-right; rightButton is true when the Aim control triggered it.
        /// </summary>
        public delegate void ClickEvent(InteractiveContainerElement element, PointF relPos, bool rightButton);

        public delegate void KeyPressEvent(InteractiveContainerElement element, Keys keyPressed);

        /// <summary>
        /// Gates only HandleKey, so mouse clicks are handled even while it is false.
        /// </summary>
        private bool _interactive;
        private bool _visible;
        private bool _hovered;

        /// <summary>
        /// The default box covers 1280x720, the virtual screen that Draw divides by, so it fills
        /// the whole screen.
        /// </summary>
        public InteractiveContainerElement() : this(PointF.Empty, new SizeF(1280, 720), Color.Transparent, false)
        { }

        public InteractiveContainerElement(PointF position, SizeF size) : this(position, size, Color.Transparent, false)
        { }

        public InteractiveContainerElement(PointF position, SizeF size, Color color) : this(position, size, color, false)
        { }

        /// <summary>
        /// Enabled is assigned through the virtual property, so a subclass override runs before
        /// that subclass's own fields are initialized. The absolute centre and size stay empty
        /// until the first draw.
        /// </summary>
        public InteractiveContainerElement(PointF position, SizeF size, Color color, bool centered)
        {
            Position = position;
            Size = size;
            Color = color;
            Centered = centered;

            Items = new List<IElement>();
            AbsoluteCenterNormalPosition = PointF.Empty;
            AbsoluteNormalSize = SizeF.Empty;

            Enabled = true;

            _visible = true;
            _interactive = true;
        }

        public event ClickEvent OnClick;
        public event ClickEvent OnRelease;
        public event EventHandler OnEnter;
        public event EventHandler OnExit;
        public event EventHandler OnClose;
        public event KeyPressEvent OnKeyPressed;

        protected static Color DisabledBackgroundColor => Color.FromArgb(163, 159, 148);

        protected static Color DisabledTextColor => Color.Gray;

        public virtual bool Enabled { get; set; }

        public virtual Color Color { get; set; }

        public virtual PointF Position { get; set; }

        /// <summary>
        /// Maps the normalized cursor into the box stored by the latest draw. Example: centre X 0.5
        /// and width 0.2 give a left edge of 0.4, so a cursor X of 0.45 maps to 0.25.
        /// </summary>
        public virtual PointF RelativeMousePosition()
        {
            PointF cursorPos = new PointF();
            cursorPos.X = Game.GetControlValueNormalized(GTA.Control.CursorX);
            cursorPos.Y = Game.GetControlValueNormalized(GTA.Control.CursorY);
            return new PointF
            {
                X = (cursorPos.X - (AbsoluteCenterNormalPosition.X - (AbsoluteNormalSize.Width / 2))) / AbsoluteNormalSize.Width,
                Y = (cursorPos.Y - (AbsoluteCenterNormalPosition.Y - (AbsoluteNormalSize.Height / 2))) / AbsoluteNormalSize.Height
            };
        }

        /// <summary>
        /// Written only by InternalDraw and always holds the centre, whether or not Centered is
        /// set.
        /// </summary>
        public virtual PointF AbsoluteCenterNormalPosition { get; private set; }

        public virtual SizeF AbsoluteNormalSize { get; private set; }

        public SizeF Size { get; set; }

        public virtual bool Centered { get; set; }

        public virtual bool Visible
        {
            get => _visible;
            // Hiding clears _interactive at once. Showing re-arms it after 250 ms, and only if the
            // element is still visible by then.
            set
            {
                _visible = value;

                if (_visible)
                {
                    if (!_interactive)
                        Task.Run(async () =>
                        {
                            // The flag is set from a thread-pool thread, and only while the
                            // element is still shown.
                            await Task.Delay(250); //Workaround for keypresses queued on the main thread...
                            _interactive = _visible;
                        });
                }
                else
                {
                    _interactive = false;
                }
            }
        }

        /// <summary>
        /// Clearing _interactive first makes the Visible setter start the delayed re-arm even when
        /// the element is already visible, so keys from the opening frame are not handled.
        /// </summary>
        public virtual void Open()
        {
            _interactive = false;
            Visible = true;
        }

        /// <summary>
        /// OnClose fires only on the change from shown to hidden, so calling Close again does
        /// nothing.
        /// </summary>
        public virtual void Close()
        {
            if (Visible)
            {
                Visible = false;
                OnClose?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Hovered
        {
            get => _hovered;
            // OnExit is raised before the field changes and cascades to interactive children, so
            // nested elements also exit. OnEnter does not cascade; children become hovered through
            // their own ProcessMouse. Assigning the current value raises nothing.
            set
            {
                if (_hovered && !value)
                {
                    OnExit?.Invoke(this, null);
                    foreach (IElement item in Items)
                    {
                        if (item is InteractiveContainerElement)
                            ((InteractiveContainerElement)item).Hovered = false;
                    }
                }
                else if (!_hovered && value)
                {
                    OnEnter?.Invoke(this, null);
                }
                _hovered = value;
            }
        }

        public List<IElement> Items { get; private set; }

        public virtual void Draw()
        {
            Draw(SizeF.Empty);
        }

        /// <summary>
        /// offset is the parent's accumulated top-left in 1280x720 units. Children receive this
        /// element's position added to it, moved back by half the size when Centered, so child
        /// positions always count from this box's top-left. Example: Centered at (100,50) with size
        /// (200,100) and no offset gives children an offset of (0,0).
        /// </summary>
        public virtual void Draw(SizeF offset)
        {
            if (!Visible)
                return;

            InternalDraw(offset, 1280, 720);

            offset += new SizeF(Position);

            if (Centered)
                offset -= new SizeF(Size.Width * 0.5f, Size.Height * 0.5f);

            foreach (IElement item in Items)
                item.Draw(offset);
        }

        public virtual void ScaledDraw()
        {
            ScaledDraw(SizeF.Empty);
        }

        /// <summary>
        /// Same as Draw, except widths are divided by Screen.ScaledWidth instead of 1280, while
        /// heights still use 720. Children are drawn with ScaledDraw as well.
        /// </summary>
        public virtual void ScaledDraw(SizeF offset)
        {
            if (!Visible)
                return;

            InternalDraw(offset, GTA.UI.Screen.ScaledWidth, 720);

            offset += new SizeF(Position);

            if (Centered)
                offset -= new SizeF(Size.Width * 0.5f, Size.Height * 0.5f);

            foreach (IElement item in Items)
                item.ScaledDraw(offset);
        }

        /// <summary>
        /// DRAW_RECT takes a centre point, so a box that is not centered adds half its size.
        /// Example: Position (0,0), size 1280x720 and no offset give a centre of (0.5,0.5) and a
        /// size of (1,1), which is the full screen.
        /// </summary>
        private void InternalDraw(SizeF offset, float screenWidth, float screenHeight)
        {
            float sizeX = Size.Width / screenWidth;
            float sizeY = Size.Height / screenHeight;
            float posX = (Position.X + offset.Width) / screenWidth;
            float posY = (Position.Y + offset.Height) / screenHeight;
            if (!Centered)
            {
                posX += sizeX * 0.5f;
                posY += sizeY * 0.5f;
            }
            AbsoluteCenterNormalPosition = new PointF(posX, posY);
            AbsoluteNormalSize = new SizeF(sizeX, sizeY);
            Function.Call(Hash.DRAW_RECT, posX, posY, sizeX, sizeY, Color.R, Color.G, Color.B, Color.A);
        }

        /// <summary>
        /// Children are processed only while this element is hovered. When it stops being hovered,
        /// the Hovered setter resets the children instead.
        /// </summary>
        public void ProcessMouse()
        {
            if (!Enabled || !Visible)
                return;

            Hovered = IsMouseInBoundsNormalized(AbsoluteCenterNormalPosition, AbsoluteNormalSize);

            if (Hovered)
            {
                foreach (IElement item in Items)
                    if (item is InteractiveContainerElement)
                        ((InteractiveContainerElement)item).ProcessMouse();
            }
        }

        /// <summary>
        /// Meant to be called on the root element each frame. Presses and releases are else-if
        /// branches, so a control does at most one of them per frame. The four navigation keys are
        /// also chained, so at most one is handled per frame, checked in the order left, right,
        /// accept, cancel. A sound plays only when some handler ran.
        /// </summary>
        public void ProcessControls()
        {
            if (Enabled && Visible)
            {
                // The cursor is read once here and passed down, so every element tests the same
                // point.
                PointF cursorPos = new PointF();
                cursorPos.X = Game.GetControlValueNormalized(GTA.Control.CursorX);
                cursorPos.Y = Game.GetControlValueNormalized(GTA.Control.CursorY);

                // Disables player firing each frame this runs, so using Attack as a click does not
                // also fire a weapon.
                Function.Call(Hash.DISABLE_PLAYER_FIRING, 0);
                if (Game.IsControlJustPressed(GTA.Control.Attack))
                {
                    if (HandleControl(GTA.Control.Attack, cursorPos, true)) Audio.PlaySoundFrontendAndForget("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
                else if (Game.IsControlJustReleased(GTA.Control.Attack))
                    HandleControl(GTA.Control.Attack, cursorPos, false);
                if (Game.IsControlJustPressed(GTA.Control.Aim))
                {
                    if (HandleControl(GTA.Control.Aim, cursorPos, true)) Audio.PlaySoundFrontendAndForget("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
                else if (Game.IsControlJustReleased(GTA.Control.Aim))
                    HandleControl(GTA.Control.Aim, cursorPos, false);

                if (Game.IsControlJustPressed(GTA.Control.PhoneLeft))
                {
                    if (HandleKey(Keys.Left))
                        Audio.PlaySoundFrontendAndForget("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
                else if (Game.IsControlJustPressed(GTA.Control.PhoneRight))
                {
                    if (HandleKey(Keys.Right))
                        Audio.PlaySoundFrontendAndForget("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
                else if (Game.IsControlJustPressed(GTA.Control.FrontendAccept))
                {
                    if (HandleKey(Keys.Return))
                        Audio.PlaySoundFrontendAndForget("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
                else if (Game.IsControlJustPressed(GTA.Control.PhoneCancel))
                {
                    if (HandleKey(Keys.Escape))
                        Audio.PlaySoundFrontendAndForget("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
                }
            }
        }

        /// <summary>
        /// Requires hover, and recurses into children only while this element is hovered, whether
        /// or not it has its own handler. Returns true if any handler in the visited subtree ran.
        /// </summary>
        private bool HandleControl(GTA.Control control, PointF cursorPosition, bool pressed)
        {
            bool result = false;
            if (Enabled && Visible && Hovered)
            {
                if (control == GTA.Control.Attack || control == GTA.Control.Aim)
                {
                    PointF relMousePos = new PointF
                    {
                        X = (cursorPosition.X - (AbsoluteCenterNormalPosition.X - (AbsoluteNormalSize.Width / 2))) / AbsoluteNormalSize.Width,
                        Y = (cursorPosition.Y - (AbsoluteCenterNormalPosition.Y - (AbsoluteNormalSize.Height / 2))) / AbsoluteNormalSize.Height
                    };

                    if (pressed)
                    {
                        if (OnClick != null)
                        {
                            // rightButton is true only for the Aim control.
                            OnClick(this, relMousePos, control == GTA.Control.Aim);
                            result = true;
                        }
                    }
                    else
                    {
                        if (OnRelease != null)
                        {
                            OnRelease(this, relMousePos, control == GTA.Control.Aim);
                            result = true;
                        }
                    }
                }

                foreach (IElement item in Items)
                {
                    if (item is InteractiveContainerElement)
                        result |= ((InteractiveContainerElement)item).HandleControl(control, cursorPosition, pressed);
                }
            }
            return result;
        }

        /// <summary>
        /// Needs no hover, unlike HandleControl: any interactive descendant with a handler receives
        /// the key. A cleared _interactive flag here blocks the whole subtree. Returns true if any
        /// handler ran.
        /// </summary>
        private bool HandleKey(Keys keyPressed)
        {
            bool anybodyElse = false;
            if (_interactive) //Workaround: We cannot keep the control from being accidentally used by other menus..
            {
                if (Enabled && Visible && OnKeyPressed != null)
                {
                    OnKeyPressed(this, keyPressed);
                    anybodyElse = true;
                }
                foreach (IElement item in Items)
                {
                    if (item is InteractiveContainerElement)
                    {
                        anybodyElse |= ((InteractiveContainerElement)item).HandleKey(keyPressed);
                    }
                }
            }
            return anybodyElse;
        }

        /// <summary>
        /// The point is the box centre, as AbsoluteCenterNormalPosition gives it.
        /// </summary>
        protected static bool IsMouseInBoundsNormalized(PointF centerNormal, SizeF boxSizeNormal)
        {
            // The cursor is in the same normalized screen space as the stored centre and size.
            // Example: a centre of (0.5,0.5) and a size of (0.2,0.1) accept X from 0.4 to 0.6 and
            // Y from 0.45 to 0.55.
            PointF curPos = new PointF();
            curPos.X = Game.GetControlValueNormalized(GTA.Control.CursorX);
            curPos.Y = Game.GetControlValueNormalized(GTA.Control.CursorY);

            float halfSizeX = boxSizeNormal.Width / 2;
            float halfSizeY = boxSizeNormal.Height / 2;

            bool inX = curPos.X >= centerNormal.X - halfSizeX && curPos.X <= centerNormal.X + halfSizeX;
            bool inY = curPos.Y > centerNormal.Y - halfSizeY && curPos.Y < centerNormal.Y + halfSizeY;

            return inX && inY;
        }
    }
}
