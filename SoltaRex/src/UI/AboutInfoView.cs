/*
 * Shows an about screen: a title strip with a logo and the given title, and a main panel with
 * information text, credits and a button that sends logs. The constructor builds the element tree
 * once. The owner must call Update every frame; it does nothing while the view is hidden, and
 * otherwise draws the view, handles mouse and keys, and renders the instructional buttons. Setting
 * Visible starts or stops a screen effect and rechecks whether logs exist. Sending logs raises
 * OnSendLogs, disables the button and closes the view.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;
using System.Drawing;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    internal class AboutInfoView : InteractiveContainerElement
    {
        /// <summary>
        /// Both strings are formatted once, when the type is first used, so later changes to the
        /// resource text do not reach them.
        /// </summary>
        private static string INFORMATION = Utils.Format(Strings.AboutInfo);

        private static string CREDITS = Utils.Format(Strings.AboutCredits);

        /// <summary>
        /// Kept as a field so the key handler and the Visible setter can reach the button after
        /// construction.
        /// </summary>
        private Button _sendLogsButton;

        /// <summary>
        /// Starts null and is created on first use in ShowInstructionalButtons; Update calls that
        /// method before it draws with this field.
        /// </summary>
        private Scaleform _sc;

        private InteractiveContainerElement _mainPanel;

        public delegate void SendLogsEventHandler();

        public event SendLogsEventHandler OnSendLogs;

        public AboutInfoView(string title, SizeF scale)
        {

            Centered = true;

            // Main panel
            var panel = new InteractiveContainerElement();
            // The panel is centred in this view and sized by scale, so a scale of 0.8 by 0.8 gives
            // a panel 80% as wide and high as the view.
            panel.Position = new PointF(this.Size.Width * 0.5f, this.Size.Height * 0.5f);
            panel.Size = new SizeF(this.Size.Width * scale.Width, this.Size.Height * scale.Height);
            panel.Centered = true;

            // The panel is split vertically: a strip TitleHeight tall at the top, and the main
            // panel filling the rest from y = TitleHeight, in the panel's own coordinates.
            SizeF titlePanelSize = new SizeF(panel.Size.Width, Configuration.TitleHeight);
            SizeF mainPanelSize = new SizeF(panel.Size.Width, panel.Size.Height - Configuration.TitleHeight);
            PointF mainPanelPosition = new PointF(0, Configuration.TitleHeight);

            InteractiveContainerElement titlePanel = new InteractiveContainerElement(PointF.Empty, titlePanelSize, Configuration.TitleBkgColor);

            titlePanel.Centered = false;

            // The logo is 70% of the strip height and 1.32 times as wide as it is high; with a
            // strip 100 high it is 92.4 by 70 and sits at y = (100 - 70) / 2 = 15.
            SizeF logoSize = new SizeF(titlePanelSize.Height * 1.32f * 0.7f, titlePanelSize.Height * 0.7f);
            CustomSprite logo = new CustomSprite("Scripts\\mod_textures\\gtbikevlogo.png", logoSize, new PointF(Configuration.TitleMargin.Width, (titlePanel.Size.Height - logoSize.Height) / 2));
            titlePanel.Items.Add(logo);

            // The title starts one margin to the right of the logo's right edge.
            TextElement titleText = new TextElement(title, new PointF(logo.Position.X+ logo.Size.Width + Configuration.TitleMargin.Width, titlePanel.Position.Y + Configuration.TitleMargin.Height), 1f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            titlePanel.Items.Add(titleText);

            // Main Panel
            _mainPanel = new InteractiveContainerElement(mainPanelPosition, mainPanelSize, Configuration.MainPanelBkgColor);

            _mainPanel.Centered = false;

            // A 4% inset and a 92% wrap width leave equal 4% margins on both sides.
            TextElement informationText = new TextElement(INFORMATION, new PointF(_mainPanel.Size.Width*0.04f, _mainPanel.Size.Height * 0.07f), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            informationText.WrapWidth = _mainPanel.Size.Width*0.92f;
            _mainPanel.Items.Add(informationText);

            // The credits start halfway down the panel and have no wrap width set.
            TextElement creditsText = new TextElement(CREDITS, new PointF(_mainPanel.Size.Width * 0.04f, _mainPanel.Size.Height * 0.5f), 0.5f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left);
            _mainPanel.Items.Add(creditsText);

            // The button's bottom edge lines up with the main panel's bottom, 86% of the way
            // across, at 60% of the standard button width.
            _sendLogsButton = new Button(new PointF(_mainPanel.Size.Width * 0.86f, _mainPanel.Size.Height-Configuration.ButtonSize.Height), new SizeF(Configuration.ButtonSize.Width*0.6f, Configuration.ButtonSize.Height), Utils.Format(Strings.SendLogsButton), Configuration.ButtonColor);
            _sendLogsButton.HoverColor = Configuration.HoveringColor;
            _sendLogsButton.TextColor = Color.Black;
            _sendLogsButton.HoverTextColor = Color.White;
            _sendLogsButton.UpdateColors(false);
            // Checked again each time the view is shown, in the Visible setter.
            _sendLogsButton.Enabled = LogReport.LogsAvailable();

            _mainPanel.Items.Add(_sendLogsButton);


            panel.Items.Add(titlePanel);
            panel.Items.Add(_mainPanel);

            this.Items.Add(panel);

            // Select presses the send button while it is enabled, as the instructional buttons show;
            // any other key closes the view.
            OnKeyPressed += MainPanel_OnKeyPress;
            _sendLogsButton.OnRelease += SendLogsButton_OnRelease;
        }

        /// <summary>
        /// The event is raised before the button is disabled and the view is closed; key presses
        /// call this with the button itself as element.
        /// </summary>
        private void SendLogsButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            OnSendLogs?.Invoke();
            element.Enabled = false;
            this.Close();
        }

        private void MainPanel_OnKeyPress(InteractiveContainerElement element, Keys keyPressed)
        {
            // Return while the button is disabled takes the close branch.
            if (keyPressed == Keys.Return && _sendLogsButton.Enabled)
                SendLogsButton_OnRelease(_sendLogsButton, PointF.Empty, false);
            else
                this.Close();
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

                // Showing the view re-enables the button if logs are still available, including
                // after an earlier send disabled it.
                if (value)
                {
                    GTA.UI.Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                    _sendLogsButton.Enabled = LogReport.LogsAvailable();
                }
                else
                {
                    GTA.UI.Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
                }
            }
        }

        // ReSharper disable once RedundantNameQualifier
        public void ShowInstructionalButtons()
        {
            // The movie is requested once and reused; CLEAR_ALL resets its slots so they are
            // rebuilt on each call.
            if (_sc == null)
            {
                _sc = Scaleform.RequestMovie("instructional_buttons");
            }
            _sc.CallFunction("CLEAR_ALL");
            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
            _sc.CallFunction("CREATE_CONTAINER");

            // Slot 0 shows the PhoneSelect control's button glyph and slot 1 the PhoneCancel
            // glyph, each with a localized label.
            _sc.CallFunction("SET_DATA_SLOT", 0,
                  Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneSelect, 0),
                  Game.GetLocalizedString("HUD_INPUT2"));

            _sc.CallFunction("SET_DATA_SLOT", 1,
                 Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)GTA.Control.PhoneCancel, 0),
                 Game.GetLocalizedString("HUD_INPUT3"));
        }

        public void Update()
        {
            if (!Visible)
                return;

            ShowInstructionalButtons();

            // These natives only last for the current frame, so they must be called on every
            // Update.
            Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
            Function.Call(Hash.SET_MOUSE_CURSOR_THIS_FRAME);
            ProcessMouse();
            ProcessControls();
            Draw();

            // Attack is disabled so a mouse click in the view does not also trigger the game's
            // attack action, while the cursor controls stay enabled.
            Game.DisableControlThisFrame(GTA.Control.Attack);
            Game.EnableControlThisFrame(GTA.Control.CursorX);
            Game.EnableControlThisFrame(GTA.Control.CursorY);
            Game.EnableControlThisFrame(GTA.Control.CursorCancel);
            Game.EnableControlThisFrame(GTA.Control.CursorAccept);

            _sc.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
            _sc.Render2D();


        }
    }
}
