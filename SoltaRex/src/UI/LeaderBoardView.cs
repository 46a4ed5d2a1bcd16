/*
 * Shows a titled leaderboard panel near the top right of the screen and fills it with one
 * LBItemWidget row per cyclist, in the order GetSortedRankingCyclistList returns. UpdateRanking
 * reuses existing rows by index, adds rows as the list grows and drops rows from the end as it
 * shrinks. Update draws the panel only while it is visible and has at least one row.
 */
using GTA.UI;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SoltaRex.UI
{
    using SoltaRex.Network;

    public class LeaderBoardView : InteractiveContainerElement
    {
        /// <summary>
        /// Rows beyond this count stay in the list but are hidden.
        /// </summary>
        private const int MAX_ITEMS_IN_LEADER_BOARD = 6;
        private string _title;
        private InteractiveContainerElement _mainPanel;
        private List<LBItemWidget> _lbItems;

        public LeaderBoardView(SizeF scale)
        {
            _title = Utils.Format(Properties.Strings.LeaderBoard);
            Centered = true;
            _lbItems = new List<LBItemWidget>();

            // The panel's top-left corner sits at 84% of the width and 1% of the height of this
            // element's Size, and its size is the given fractions of that Size.
            InteractiveContainerElement dialog = new InteractiveContainerElement
            {
                Position = new PointF(Size.Width * 0.84f, Size.Height * 0.01f),
                Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height),
                Centered = false
            };

            // The title strip is half of TitleHeight, which is 27.5 with the default of 55, and
            // the main panel starts right below it.
            SizeF titleContainerSize = new SizeF(dialog.Size.Width, (Configuration.TitleHeight*0.5f));
            SizeF mainPanelSize = new SizeF(dialog.Size.Width, dialog.Size.Height - (Configuration.TitleHeight*0.5f));
            PointF mainPanelPos = new PointF(0, (Configuration.TitleHeight*0.5f));

            InteractiveContainerElement titleContainer = new InteractiveContainerElement(PointF.Empty, titleContainerSize, Configuration.TitleBkgColor)
            {
                Centered = false
            };

            TextElement titleText = new TextElement(_title,
                new PointF(Configuration.TitleMargin.Width * 0.5f, titleContainer.Position.Y + Configuration.TitleMargin.Height * 0.5f),
                0.5f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            titleContainer.Items.Add(titleText);

            _mainPanel = new InteractiveContainerElement(mainPanelPos, mainPanelSize, Configuration.MainPanelBkgColor)
            {
                Centered = false
            };

            dialog.Items.Add(titleContainer);
            dialog.Items.Add(_mainPanel);
            Items.Add(dialog);
        }

        public void UpdateRanking(ushort courseId)
        {
            LBItemData itemData;
            LBItemWidget lbWidget;
            int index = 0;
            List<Cyclist> cyclists = RemotePlayers.GetSortedRankingCyclistList(courseId);
            foreach (Cyclist cyclist in cyclists)
            {
                // FTPWattPerKg is FTP divided by Weight, the threshold LBItemWidget uses to color
                // the power value.
                itemData = new LBItemData() {
                    Name = cyclist.Name, 
                    Id = cyclist.Id, 
                    PrintColor = cyclist.Color,
                    Distance = cyclist.DistanceToPlayer(),
                    WattPerKg = cyclist.WattPerKg,
                    FTPWattPerKg = cyclist.FTP / cyclist.Weight,
                    EnergyPct = cyclist.EnergyPct,
                    Speed = cyclist.Speed
                };

                //check if enough room for new lbItem
                if (_lbItems.Count <= index)
                {
                    //add a new item at the end
                    lbWidget = new LBItemWidget(Position, new SizeF(Size.Width, 25), itemData);
                    // The new row gets its rank and is then moved to index * 25 inside the main
                    // panel, stacking rows 25 units apart. For example, index 3 starts at 75.
                    lbWidget.SetRanking(index + 1);
                    //position it after the last one
                    lbWidget.Position = new PointF(0, index * 25);

                    _lbItems.Add(lbWidget);
                    _mainPanel.Items.Add(lbWidget);

                }
                else
                {
                    // Existing rows are updated in place, data first and rank second, so the rank
                    // reflects this call's order.
                    _lbItems[index].ItemData = itemData;
                    _lbItems[index].SetRanking(index + 1);
                }
                //Hide low ranking players
                _lbItems[index].Visible = index < MAX_ITEMS_IN_LEADER_BOARD;
                index++;
            }

            //check if we have excess widgets (players disconnected, left network etc)
            while (_lbItems.Count > cyclists.Count)
            {
                // Trailing rows are removed until the counts match. For example, going from 8
                // cyclists to 5 removes the last three rows from both the list and the panel.
                lbWidget = _lbItems.Last();
                _lbItems.RemoveAt(_lbItems.Count - 1);
                _mainPanel.Items.Remove(lbWidget);
            }
        }

        public void Update()
        {
            if (!Visible || _lbItems.Count == 0)       //hide if the list doesn't contain an entry
                return;

            Draw();
        }
    }
}
