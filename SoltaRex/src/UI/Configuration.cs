/*
 * Holds shared, mutable static layout values and ARGB colors that the dialog, leaderboard and
 * widget classes read when they build their elements, so a change here affects every element built
 * afterward.
 */
using System.Drawing;

namespace SoltaRex.UI
{
    class Configuration
    {
        public static int TitleHeight = 55;
        public static Color TitleBkgColor = Color.FromArgb(255, 23, 84, 151);
        public static Size TitleMargin = new Size(10, 5);

        /// <summary>
        /// Color.FromArgb takes alpha first. An alpha of 128 gives a half-transparent black
        /// backdrop, and the button color differs from the hover color only in alpha, 159 versus
        /// 255.
        /// </summary>
        public static Color MainPanelBkgColor = Color.FromArgb(128, 0, 0, 0);
        public static Color ButtonColor = Color.FromArgb(159, 253, 175, 23);
        public static Color HoveringColor = Color.FromArgb(255, 253, 175, 23);
        public static SizeF ButtonSize = new SizeF(200, 40);

        //leaderboard colors
        public static Color WidgetBkgColor = Color.FromArgb(36, 27, 83, 156);
        public static Color TrackColor = Color.Red;
        public static Color ProfileColor = Color.FromArgb(255, 251, 193, 88);
        public static Color[] ZoneColor = {
            Color.FromArgb(255, 128, 128, 128),
            Color.FromArgb(255, 14, 144, 212),
            Color.FromArgb(255, 0, 196, 106),
            Color.FromArgb(255, 255, 203, 0),
            Color.FromArgb(255, 255, 100, 48),
            Color.FromArgb(255, 233, 0, 0),
            Color.FromArgb(255, 128, 0, 150)
        };
    }
}
