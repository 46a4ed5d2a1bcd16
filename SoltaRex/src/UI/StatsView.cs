/*
 * Shows the cyclist's money as a large centred figure: a green text drawn over eight white copies,
 * each shifted one unit in a different direction, to give an outline. Each time the view is made
 * visible, a background task waits 1.5 seconds. It then lowers the alpha of all nine texts one
 * step about every 8 milliseconds and hides the view when the alpha reaches zero. While visible,
 * Draw refreshes every caption from Cyclist.Money on each frame.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using GTA.UI;

namespace SoltaRex.UI
{
    class StatsView : InteractiveContainerElement
    {
        internal Network.Cyclist Cyclist { private get; set; }
        /// <summary>
        /// Holds eight outline copies, one per entry of offsets, followed at index 8 by the green
        /// front text.
        /// </summary>
        private TextElement[] _moneyText = new TextElement[9];
        /// <summary>
        /// Shared opacity for all nine texts; the fade task writes it from outside the calling
        /// thread.
        /// </summary>
        private byte alpha=255;
        /// <summary>
        /// Counts the shows; a fade task works only while its show is the latest.
        /// </summary>
        private int _fade;
        
        private static PointF[] offsets = {
                    new PointF(-1, -1),
                    new PointF(-1, 1),
                    new PointF(1, -1),
                    new PointF(1, 1),
                    new PointF(-1, 0),
                    new PointF(1, 0),
                    new PointF(0, -1),
                    new PointF(0, 1)
                };
        public StatsView(PointF position, SizeF scale) : base()
        {
            InteractiveContainerElement moneyContainer = new InteractiveContainerElement();
            moneyContainer.Position = position;
            moneyContainer.Size = new SizeF(Size.Width * scale.Width,
                                                              Size.Height * scale.Height);

            // textScale is how many reference line heights (4.5% of this element's height) fit in
            // 90% of the container height. Example: if this element is 720 high and the container
            // 72, a line is 32.4, the usable height 64.8 and the scale 2.
            float lineHeightAbs = (this.Size.Height * 0.045f);
            float totalHeight = moneyContainer.Size.Height * 0.9f;  // Font vertical adjust
            float textScale = totalHeight / lineHeightAbs;          // How many lines can we fit in this views?

            // Horizontal centre of the container, with the unused 10% of its height split equally
            // above and below.
            PointF OriginTLC = new PointF(moneyContainer.Size.Width / 2, (moneyContainer.Size.Height - totalHeight) / 2);
            int idx = 0;
            foreach (var o in offsets)
            {
                var pos = new PointF(OriginTLC.X + o.X, OriginTLC.Y + o.Y);
                _moneyText[idx] = new TextElement("$0", pos, textScale * Config.LanguageFontAdjust, Color.FromArgb(alpha, 255, 255, 255), Config.HUDMagnitudesFont, GTA.UI.Alignment.Center);
                moneyContainer.Items.Add(_moneyText[idx]);
                idx++;
            }
            // Created last, so it follows the outline copies in the item list and sits over them.
            _moneyText[idx] = new TextElement("$0", new PointF(moneyContainer.Size.Width / 2, (moneyContainer.Size.Height - totalHeight) / 2), textScale * Config.LanguageFontAdjust, Color.FromArgb(alpha, 21, 120, 17), Config.HUDMagnitudesFont, GTA.UI.Alignment.Center);
            moneyContainer.Items.Add(_moneyText[idx]);


            Items.Add(moneyContainer);
        }
        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
                if (value)
                {
                    // Setting visible again resets opacity, and an earlier fade task stops at its
                    // next step without hiding the view.
                    alpha = 255;
                    int fade = ++_fade;
                    Task.Run(async() =>
                    {
                        // 255 steps of at least 8 ms each make the fade itself last at least about
                        // two seconds after this delay.
                        await Task.Delay(1500);
                        while (alpha>0 && fade == _fade)
                        {
                            await Task.Delay(8);
                            int idx = 0;
                            foreach (var o in offsets)
                            {
                                _moneyText[idx].Color = Color.FromArgb(alpha, 255, 255, 255);
                                idx++;
                            }
                            _moneyText[idx].Color = Color.FromArgb(alpha, 21, 120, 17);
                            alpha--;
                        }
                        if (fade == _fade)
                            base.Visible = false;
                    });
                }
            }
        }

        public override void Draw(SizeF offset)
        {
            if(Visible)
            {
                if (Cyclist != null)
                {
                    foreach(var t in _moneyText)
                        t.Caption = String.Format("${0}", Cyclist.Money);
                }
                base.Draw(offset);
            }
            
        }
    }
}
