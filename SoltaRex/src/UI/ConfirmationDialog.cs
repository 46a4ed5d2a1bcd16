/*
 * Builds a centered modal box with a title bar and a message panel holding OK and Cancel buttons,
 * and reports the user's choice through OnConfirm as true or false. Mouse releases on the buttons
 * and the Return and Escape keys all follow the same pattern: raise OnConfirm, then call Close.
 * Update must be called once per frame while the dialog is visible. Each call refreshes the
 * instructional-button scaleform, hides the HUD, shows the cursor, processes input, draws the
 * elements and renders the scaleform last.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    public class ConfirmationDialog : InteractiveContainerElement
    {
        public delegate void ConfirmationEvent(bool confirmed);
        public event ConfirmationEvent OnConfirm;

        // UI
        private Scaleform _sc;
        private InteractiveContainerElement _mainPanel;
        private TextElement _message;
        /// <summary>
        /// Holds the keyboard's button choice, 0 for OK and any other value for Cancel. It starts
        /// at 0, so pressing Return without touching an arrow key confirms.
        /// </summary>
        private int buttonSelectedIndex;

        public ConfirmationDialog(String title, String message, SizeF scale)
        {
            Centered = true;

            // The inner box sits at half of this element's Size and is scaled by the given
            // fractions of it. For example, a scale of 0.4 by 0.3 gives a box 40% as wide and 30%
            // as tall.
            InteractiveContainerElement dialog = new InteractiveContainerElement
            {
                Position = new PointF(Size.Width * 0.5f, Size.Height * 0.5f),
                Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height),
                Centered = true,
            };

            // The title strip takes TitleHeight from the top, and the main panel fills the rest
            // directly below it.
            SizeF titleContainerSize = new SizeF(dialog.Size.Width, Configuration.TitleHeight);
            SizeF mainPanelSize = new SizeF(dialog.Size.Width, dialog.Size.Height - Configuration.TitleHeight);
            PointF mainPanelPos = new PointF(0, Configuration.TitleHeight);

            InteractiveContainerElement titleContainer = new InteractiveContainerElement(PointF.Empty, titleContainerSize, Configuration.TitleBkgColor)
            {
                Centered = false
            };

            // The icon height is 70% of the title height and its width is 1.32 times that. With
            // TitleHeight 55 this gives about 50.8 by 38.5, and the position below centers it
            // vertically.
            SizeF titleIconSize = new SizeF(titleContainerSize.Height * 1.32f * 0.7f, titleContainerSize.Height * 0.7f);
            CustomSprite titleIcon = new CustomSprite("Scripts\\mod_textures\\gtbikevlogo.png", titleIconSize,
                new PointF(Configuration.TitleMargin.Width, (titleContainer.Size.Height - titleIconSize.Height) / 2));
            titleContainer.Items.Add(titleIcon);
            // The title text starts one horizontal margin to the right of the icon's right edge.
            TextElement titleText = new TextElement(title,
                new PointF(titleIcon.Position.X + titleIcon.Size.Width + Configuration.TitleMargin.Width, titleContainer.Position.Y + Configuration.TitleMargin.Height),
                1.0f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left, true, false);
            titleContainer.Items.Add(titleText);
            _mainPanel = new InteractiveContainerElement(mainPanelPos, mainPanelSize, Configuration.MainPanelBkgColor)
            {
                Centered = false
            };

            _message = new TextElement(message,
                new PointF(_mainPanel.Size.Width * 0.04f, _mainPanel.Size.Height * 0.13f),
                0.6f * Config.LanguageFontAdjust, Color.White, Config.CommonTextFont, GTA.UI.Alignment.Left)
            {
                WrapWidth = _mainPanel.Size.Width * 0.9f
            };
            _mainPanel.Items.Add(_message);

            // Both buttons sit on the panel's bottom edge, one at 26.5% and one at 73.5% of its
            // width, symmetric about the middle.
            Button okButton = new Button(
                new PointF(_mainPanel.Size.Width * 0.265f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize, Utils.Format(Properties.Strings.OKButton), Configuration.ButtonColor)
            {
                HoverColor = Configuration.HoveringColor,
                TextColor = Color.Black,
                HoverTextColor = Color.White
            };
            okButton.UpdateColors(false);
            _mainPanel.Items.Add(okButton);

            Button cancelButton = new Button(
                new PointF(_mainPanel.Size.Width * 0.735f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize, Utils.Format(Properties.Strings.CancelButton), Configuration.ButtonColor)
            {
                HoverColor = Configuration.HoveringColor,
                TextColor = Color.Black,
                HoverTextColor = Color.White
            };
            cancelButton.UpdateColors(false);

            _mainPanel.Items.Add(cancelButton);

            dialog.Items.Add(titleContainer);
            dialog.Items.Add(_mainPanel);
            Items.Add(dialog);

            // Each handler raises OnConfirm before calling Close, so subscribers are notified
            // before the dialog closes itself.
            okButton.OnRelease += OKButton_OnRelease;
            cancelButton.OnRelease += CancelButton_OnRelease;
            OnKeyPressed += MainPanel_OnKeyPress;

            OnClose += (o, e) =>
            {
                Close();
            };
        }

        private void OKButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            OnConfirm?.Invoke(true);
            Close();
        }

        private void CancelButton_OnRelease(InteractiveContainerElement element, PointF relPos, bool rightButton)
        {
            OnConfirm?.Invoke(false);
            Close();
        }

        private void MainPanel_OnKeyPress(InteractiveContainerElement element, Keys keyPressed)
        {
            // Return confirms only when index 0 is selected; any other index is answered as a
            // cancel.
            if (keyPressed == Keys.Return)
            {
                OnConfirm?.Invoke(buttonSelectedIndex == 0);
                Close();
            }
            else if (keyPressed == Keys.Escape)
            {
                OnConfirm?.Invoke(false);
                Close();
            }
            else if (keyPressed == Keys.Left)
            {
                buttonSelectedIndex--;
                buttonSelectedIndex %= 2; // loops after end
            }
            else if (keyPressed == Keys.Right)
            {
                // Moving right from 1 gives 2, and 2 % 2 brings the index back to 0.
                buttonSelectedIndex++;
                buttonSelectedIndex %= 2; // loops after end
            }
        }

        // CALLED FROM MAIN UPDATE so it gets called each frame
        public void ShowInstructionalButtons()
        {
            //to fix not showing up after being closed once
            if (_sc == null)
                _sc = Scaleform.RequestMovie("instructional_buttons");

            // The bar is cleared and rebuilt on every call, so slots 0 and 1 are refilled each
            // frame.
            _sc.CallFunction("CLEAR_ALL");
            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
            _sc.CallFunction("CREATE_CONTAINER");

            // Each slot pairs the button glyph string the game returns for a control index with a
            // localized label.
            _sc.CallFunction("SET_DATA_SLOT", 0, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, 176, 0), Game.GetLocalizedString("HUD_INPUT2"));
            _sc.CallFunction("SET_DATA_SLOT", 1, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, 177, 0), Game.GetLocalizedString("HUD_INPUT3"));
        }

        // save the info about a button with a slot and an image (control) and a text
        public void DrawInstructionalButton(int slot, GTA.Control control, string text)
        {
            // Uses _sc without a check, so it only works after ShowInstructionalButtons has run at
            // least once.
            _sc.CallFunction("SET_DATA_SLOT", slot, Function.Call<string>(Hash.GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)control, 0), text);
        }

        public override bool Visible
        {
            get { return base.Visible; }
            set
            {
                base.Visible = value;
                if (value)
                {
                    // Showing the dialog starts the transition effect and hiding it stops the same
                    // effect. The effect therefore lasts as long as the dialog is visible through
                    // this setter.
                    GTA.UI.Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                }
                else
                {
                    GTA.UI.Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
                }

            }
        }

        public void Update()
        {
            if (!Visible)
                return;

            ShowInstructionalButtons();

            // These natives and the control overrides below act only for the current frame, which
            // is why Update has to run every frame while the dialog is open.
            Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
            Function.Call(Hash.SET_MOUSE_CURSOR_THIS_FRAME);

            ProcessMouse();
            ProcessControls();
            Draw();

            //keep cursor controls enabled while container is open
            Game.DisableControlThisFrame(GTA.Control.Attack);
            Game.EnableControlThisFrame(GTA.Control.CursorX);
            Game.EnableControlThisFrame(GTA.Control.CursorY);
            Game.EnableControlThisFrame(GTA.Control.CursorCancel);
            Game.EnableControlThisFrame(GTA.Control.CursorAccept);

            // Renders the slots filled earlier in this same Update, after the dialog's own
            // elements have been drawn.
            _sc.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
            _sc.Render2D();
        }
    }
}
