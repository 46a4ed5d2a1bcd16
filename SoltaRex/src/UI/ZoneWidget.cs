/*
 * Draws a bar chart of time spent per training zone: one coloured bar per zone side by side, each
 * labelled Z1, Z2 and so on underneath. The constructor lays out full-height bars inside a centred
 * container that fills the widget. Assigning ZoneTimes then rescales each bar's height against the
 * largest time and moves the bar so that all bars stay bottom-aligned.
 */
using System.Linq;
using System.Drawing;

namespace SoltaRex.UI
{
    internal class ZoneWidget : InteractiveContainerElement
    {
        private int zoneCount;
        /// <summary>
        /// Bars use the top 86% of the height, and the zone labels sit on the line below that.
        /// </summary>
        private const float USED_HEIGHT = 0.86f;
        private GTA.UI.ContainerElement[] _bar;
        private GTA.UI.TextElement[] _barText;
        private SizeF _barSize;
        private int maxTime;
        
        /// <summary>
        /// Needs at least zones entries in Configuration.ZoneColor, since bar i takes colour index
        /// i.
        /// </summary>
        public ZoneWidget(int zones, PointF position, SizeF size, Color color)
            : base(position, size, color, true) {
            zoneCount = zones;
            InteractiveContainerElement container = new InteractiveContainerElement();
            container.Position = new PointF(Size.Width * 0.5f, Size.Height * 0.5f);
            container.Size = new SizeF(Size.Width, Size.Height);
            container.Centered = true;
            container.Color = color;

            _bar = new GTA.UI.ContainerElement[zoneCount];
            _barText = new GTA.UI.TextElement[zoneCount];
            _barSize = new SizeF(Size.Width / zoneCount, Size.Height * USED_HEIGHT);
            for (int i = 0; i < zoneCount; i++) {
                _bar[i] = new GTA.UI.ContainerElement(new PointF(_barSize.Width * i, 0), _barSize,
                    Configuration.ZoneColor[i]);
                
                container.Items.Add(_bar[i]);

                // The label's x is the middle of bar i: with bars 50 wide, Z3 sits at 125.
                _barText[i] = new GTA.UI.TextElement($"Z{i + 1}", new PointF(_bar[i].Size.Width / 2 + _bar[i].Size.Width * i, Size.Height * USED_HEIGHT),
                    0.3f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Center);
                container.Items.Add(_barText[i]);
            }
            
            Items.Add(container);
        }

        /// <summary>
        /// Arrays whose length differs from the zone count are ignored. Each bar gets 0.95 × time /
        /// max of the full bar height, taken from _barSize so that repeated sets do not compound:
        /// times {60,120,30} give 47.5%, 95% and 23.75%. All-zero times flatten every bar to 0. Y
        /// moves up by the new height, so the bar bottoms stay on the 86% line.
        /// </summary>
        public int[] ZoneTimes {
            set {
                if (value.Length == zoneCount) {
                    maxTime = value.Max();
                    for (int i = 0; i < zoneCount; i++) {
                        SizeF adjustedSize = _barSize;
                        adjustedSize.Height *= maxTime > 0 ? 0.95f * ((float) value[i] / maxTime) : 0f;
                        PointF adjustedPosition = _bar[i].Position;
                        adjustedPosition.Y = Size.Height * USED_HEIGHT - adjustedSize.Height;
                        
                        _bar[i].Size = adjustedSize;
                        _bar[i].Position = adjustedPosition;
                    }
                }
            }
        }
    }
}
