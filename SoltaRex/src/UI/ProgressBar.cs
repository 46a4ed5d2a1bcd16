using GTA.UI;
using System.Drawing;

namespace SoltaRex.UI
{
    /**
     *<summary> Represents a horizontal progress bar. </summary>
     */
    public class ProgressBar : InteractiveContainerElement
    {
        ContainerElement _barBackground;
        ContainerElement _barForeground;

        SizeF _barSize;


        /**
    *<summary> Creates a progress bar at the given position. </summary>
    *<param name="position"> Position in screenspace. </param>
    *<param name="size"> Pixel size of the bar. </param>
    */
        public ProgressBar(PointF position, SizeF size)
            : base()
        {
            InteractiveContainerElement barContainer = new InteractiveContainerElement();
            barContainer.Position = position;
            barContainer.Size = size;
            barContainer.Centered = false;

            _barSize = size;

            _barBackground = new ContainerElement(
                new PointF(0, 0),
                _barSize,
                Color.FromArgb(255, 139, 0, 0));

            _barForeground = new ContainerElement(
                new PointF(0, 0),
                _barSize,
                Color.FromArgb(255, 255, 0, 0));

            // Background goes in first so the foreground draws on top of it.
            barContainer.Items.Add(_barBackground);
            barContainer.Items.Add(_barForeground);
            Items.Add(barContainer);
        }

        /**
         *<summary> Set the background color. </summary>
         */
        public Color BackgroundColor
        {
            set
            {
                _barBackground.Color = value;
            }
        }

        /**
         *<summary> Set the foreground color. </summary>
         */
        public Color ForegroundColor
        {
            set
            {
                _barForeground.Color = value;
            }
        }

        /**
         *<summary> Set the progress value in percent. </summary>
         */
        public float Progress
        {
            set
            {
                // Value is a fraction, not a percent: 0.5 fills half the width. Values above 1
                // draw past the bar end; nothing clamps them.
                _barForeground.Size = new SizeF(
                    _barSize.Width * value,
                    _barSize.Height);
            }
        }
    }
}
