/*
 * Shows one leaderboard row with rank, name, watts per kilogram, distance to the player and a
 * small battery gauge, laid out at fixed offsets. LBItemData carries the values, and the ItemData
 * setter reformats and recolors the elements from them. SetRanking fills the rank separately, so
 * callers set the data first and the rank after. A Distance of float.MaxValue marks a disconnected
 * cyclist: the row is grayed out and both distance and rank stay blank.
 */
using GTA.UI;
using System;
using System.Drawing;

namespace SoltaRex.UI
{
    public class LBItemData
    {
        public long Id;
        public int Ranking;
        public string Name;
        public Color PrintColor;
        public float WattPerKg;
        public float FTPWattPerKg;
        public float Distance;
        public byte EnergyPct;
        public float Speed;
    }

    public class LBItemWidget : InteractiveContainerElement
    {
        private LBItemData _itemData;
        private TextElement _rankingElement;
        private TextElement _nameElement;
        private TextElement _distanceElement;
        private TextElement _distanceUnitsElement;
        private TextElement _wattsPerKgElement;
        private TextElement _wattsPerKgUnitsElement;
        private EnergyWidget _batteryElement;

        public LBItemWidget(PointF position, SizeF size, LBItemData item) : base(position, size)
        {
            _rankingElement = new TextElement("", new PointF(2, 0), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Left);
            _nameElement = new TextElement(item.Name, new PointF(15, 0), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Left);
            _wattsPerKgElement = new TextElement(item.WattPerKg.ToString("F1"), new PointF(139, 0), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Right);
            _wattsPerKgUnitsElement = new TextElement("w\nKg", new PointF(137, 0), 0.25f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Left);
            _distanceElement = new TextElement(item.Distance.ToString("F0"), new PointF(170, 0), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Right);
            _distanceUnitsElement = new TextElement("m", new PointF(168, 9), 0.25f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, Alignment.Left);
            // With 15 stripes, this 3 by 15 gauge gets stripes 1 unit tall.
            _batteryElement = new EnergyWidget(new PointF(182, 4), new Size(3, 15));

            Items.Add(_rankingElement);
            Items.Add(_nameElement);
            Items.Add(_wattsPerKgElement);
            Items.Add(_wattsPerKgUnitsElement);
            Items.Add(_distanceElement);
            Items.Add(_distanceUnitsElement);
            Items.Add(_batteryElement);

            // The rank starts empty and the setter fills every other caption and color. A widget
            // therefore looks complete only after SetRanking is also called.
            ItemData = item;
        }

        public LBItemData ItemData
        {
            get { return _itemData; }
            set
            {
                _itemData = value;
                // The name and W/kg colors are reset on every set. A row grayed out for a
                // disconnected cyclist returns to its normal colors once a real distance arrives.
                _nameElement.Caption = value.Name;
                _nameElement.Color = value.PrintColor;

                _wattsPerKgElement.Caption = value.WattPerKg.ToString("F1");

                // Power above the rider's FTP per kilogram turns the value and its unit
                // orange-red. For example, 4.2 against an FTP of 3.8 W/kg.
                if (value.WattPerKg > value.FTPWattPerKg)
                {
                    _wattsPerKgElement.Color = Color.OrangeRed;
                    _wattsPerKgUnitsElement.Color = Color.OrangeRed;
                }
                else
                {
                    _wattsPerKgElement.Color = Color.White;
                    _wattsPerKgUnitsElement.Color = Color.White;
                }

                float distanceToPrint = value.Distance;
                // Within 500 m either way, the distance is shown in whole meters, or in yards at
                // 1.09 per meter, so 300 m shows as 327 yd.
                if (Math.Abs(value.Distance) < 500)
                {
                    if (Config.Imperial)
                    {
                        distanceToPrint = (value.Distance * 1.09f);
                        _distanceUnitsElement.Caption = "yd";
                    }
                    else
                    {
                        _distanceUnitsElement.Caption = "m";
                    }

                    _distanceElement.Caption = distanceToPrint.ToString("F0");
                }
                else if (value.Distance == float.MaxValue)
                {
                    _distanceElement.Caption = "- ";
                    _distanceUnitsElement.Caption = "";
                    _rankingElement.Caption = "";
                    // disconnected Cyclist
                    _nameElement.Color = Color.Gray;
                    _wattsPerKgElement.Color = Color.Gray;
                    _wattsPerKgUnitsElement.Color = Color.Gray;
                }
                else
                {
                    // Beyond 500 m the distance is shown in kilometers, or in miles at 0.62 per
                    // km, with one decimal. For example, 2340 m gives 2.3 Km or 1.5 Mi. Anything
                    // above 10 in the chosen unit shows ">10".
                    distanceToPrint = value.Distance / 1000.0f;
                    _distanceUnitsElement.Caption = "Km";
                    if (Config.Imperial)
                    {
                        distanceToPrint = value.Distance / 1000.0f * 0.62f;
                        _distanceUnitsElement.Caption = "Mi";
                    }
                    if (distanceToPrint <= 10)
                    {
                        _distanceElement.Caption = distanceToPrint.ToString("F1");
                    }
                    else
                    {
                        _distanceElement.Caption = ">10";
                    }
                }

                // An EnergyPct of 255 hides the gauge instead of setting its level.
                if (value.EnergyPct == 255)
                {
                    _batteryElement.Visible = false;
                }
                else
                {
                    _batteryElement.Visible = true;
                    _batteryElement.EnergyLevel = value.EnergyPct;
                }

                // Runs after the distance formatting and overrides it, blanking the distance for a
                // row with a nonzero Id at a distance of exactly 0.
                if (value.Id != 0 && value.Distance == 0) // not player and you're close
                {
                    _distanceElement.Caption = "";
                    _distanceUnitsElement.Caption = "";
                }
            }
        }

        public void SetRanking(int r)
        {
            // A disconnected row keeps an empty rank whatever r is.
            if (_itemData.Distance == float.MaxValue)
            {
                _rankingElement.Caption = "";
                return;
            }
            _rankingElement.Caption = r.ToString();
        }
    }
}
