/*
 * Draws a translucent white debug panel with black text on screen while the static Active flag is
 * set. Active is shared by every Debug instance, so Show, Hide and Toggle switch all panels at
 * once. The constructor converts fractional screen coordinates into UI units once. Draw must then
 * be called every frame. When DebugString's UTF-8 size reaches MAX_TEXT_LEN bytes, Draw splits the
 * text across two text elements.
 */
using GTA;
using GTA.UI;
using System;
using System.Drawing;

namespace SoltaRex
{
    class Debug
    {
        // public members
        public static bool Active { get; private set; }
        public string DebugString;

        // private members
        private const int MAX_TEXT_LEN                = 393;

        private PointF windowPos;
        private SizeF windowSize;
        private PointF textPos;
        private float textScale;
        private TextElement textElement;
        private TextElement textElementCont;
        private ContainerElement container;

        /// <summary>
        /// Position, size and margin are fractions of the screen. With a screen width of 1280, a
        /// position X of 0.75 puts the panel at 960, and a margin width of 0.01 moves the text 12.8
        /// units further right.
        /// </summary>
        public Debug(PointF position, SizeF size, float scale, SizeF margin)
        {
            DebugString = "";

            windowSize  = new SizeF(size.Width * Screen.Width, size.Height * Screen.Height);
            windowPos   = new PointF(position.X * Screen.Width, position.Y * Screen.Height);
            textPos     = new PointF(windowPos.X+margin.Width*Screen.Width, windowPos.Y+margin.Height*Screen.Height);
            textScale   = scale;

            container = new ContainerElement(windowPos, windowSize, Color.FromArgb(128, 255, 255, 255));
            textElement = new TextElement("", textPos, textScale, Color.Black, Config.DebugFont);
            textElementCont = new TextElement("", textPos, textScale, Color.Black, Config.DebugFont);

        }

        public void Draw()
        {
            if(Active)
            {
                container.Draw();
                // Bytes are counted rather than characters, so non-ASCII text reaches the limit
                // sooner than plain ASCII.
                if(System.Text.Encoding.UTF8.GetBytes(DebugString).Length < MAX_TEXT_LEN)
                {
                    textElement.Caption = DebugString;
                    textElementCont.Caption = "";
                }
                else
                {
                    string textHead = Utils.LineCrop(DebugString, MAX_TEXT_LEN);
                    textElement.Caption = textHead;
                    // The continuation element is drawn at the same position as the head. It
                    // therefore starts with one newline per head line, so its own text appears
                    // below the head.
                    textElementCont.Caption = new String('\n', Utils.LineCount(textHead));
                    // Only the first occurrence of the head is removed, so text that repeats it
                    // later stays.
                    int headAt = DebugString.IndexOf(textHead);
                    textElementCont.Caption += headAt < 0 ? DebugString : DebugString.Remove(headAt, textHead.Length);
                }
                textElement.Draw();
                textElementCont.Draw();                
            }
        }

        #region Debug methods
        public static void Show()
        {
            Active = true;
        }

        public static void Hide()
        {
            Active = false;
        }

        public static void Toggle()
        {
            Active = !Active;
        }
        #endregion
    }
}
