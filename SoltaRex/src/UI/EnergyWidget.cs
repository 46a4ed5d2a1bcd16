/*
 * Draws a vertical battery gauge of 15 stacked colored stripes inside the given rectangle. It
 * lights stripes from the bottom up, as many as the EnergyLevel percentage covers.
 */
using GTA.UI;
using System.Collections.Generic;
using System.Drawing;

namespace SoltaRex.UI
{
    class EnergyWidget : InteractiveContainerElement
    {
        private int STRIPE_COUNT = 15;
        private List<Color> areaColor;
        private ContainerElement[] _batteryStripe;
        private SizeF _batteryStripeSize;
        private byte _energyLevel;

        public EnergyWidget(PointF position, SizeF size)
        {
            //create the color list
            areaColor = new List<Color>();
            // With red at 255, green rises by 30 per step up to 255; then red falls by 30 per step
            // to 0. That makes 9 + 9 = 18 colors running from (255,30,0) to (0,255,0). The stripes
            // use only the first 15, ending at (75,255,0).
            int r = 255;
            int g = 0;
            while (g < 255)
            {
                g += STRIPE_COUNT * 2;
                if (g > 255)
                    g = 255;
                areaColor.Add(Color.FromArgb(r, g, 0));
            }
            while (r > 0)
            {
                r -= STRIPE_COUNT * 2;
                if (r < 0)
                    r = 0;
                areaColor.Add(Color.FromArgb(r, g, 0));
            }

            //create the composite container
            InteractiveContainerElement batteryContainer = new InteractiveContainerElement();
            batteryContainer.Position = position;
            batteryContainer.Size = size;
            batteryContainer.Centered = false;


            _batteryStripe = new ContainerElement[STRIPE_COUNT];
            // Each stripe is one fifteenth of the gauge height, so the 3 by 15 gauge in a
            // leaderboard row gets stripes 1 unit tall.
            _batteryStripeSize = new SizeF(size.Width, size.Height / STRIPE_COUNT);
            for(int i=0; i<STRIPE_COUNT; ++i)
            {
                // Stripe i has its top i + 1 stripe heights above the bottom, so stripe 0 sits
                // lowest, inside the gauge, and takes the reddest color.
                _batteryStripe[i] = new ContainerElement(new PointF(0, size.Height - _batteryStripeSize.Height * (i + 1)), _batteryStripeSize, areaColor[i]);
                batteryContainer.Items.Add(_batteryStripe[i]);
            }

            Items.Add(batteryContainer);
        }

        public byte EnergyLevel
        {
            get { return _energyLevel; }
            set
            { 
                _energyLevel = value;

                for(int i=0; i< STRIPE_COUNT; ++i)
                {
                    // A stripe lights when level / 100 * 15 exceeds its index. For example, 50
                    // gives 7.5 and lights stripes 0 through 7. A level of 0 lights none, and 100
                    // or more lights all 15.
                    if(_energyLevel / 100f * STRIPE_COUNT > i)
                        _batteryStripe[i].Enabled = true;
                    else
                        _batteryStripe[i].Enabled = false;
                } 
            }
        }
    }
}
