/*
 * Builds the device selection screen: a title bar with a logo and title, a main panel holding one
 * DeviceTypeViewWidget per DeviceFunctionType on a three-column grid, and an OK button. When a
 * widget reports a Skip, Lock or Auto press, DeviceSelectionView_OnDeviceSelected maps the widget
 * back to its function type and raises OnDeviceConfigured with a DeviceSelectionConfig. Update
 * must be called every frame while the view is open. Each call refreshes the widgets from
 * DataTransceiver and DeviceInfo, rebuilds the instructional button bar, hides the HUD, handles
 * the mouse and controls, and draws. The OK button, the OnClose event, and the Return or Escape
 * keys all end in Close().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using GTA;
using GTA.UI;
using GTA.Native;

using SoltaRex.Devices;

namespace SoltaRex.UI
{
    internal class DeviceSelectionView : InteractiveContainerElement
    {
        /// <summary>
        /// Scaleform movie for the instructional button bar. It stays null until the first
        /// ShowInstructionalButtons call, so DrawInstructionalButton and the end of Update need
        /// that call to have happened first.
        /// </summary>
        private Scaleform _sc;
        InteractiveContainerElement _mainPanel = null;
        public string Title { get; set; }
        /// <summary>
        /// Holds one widget per DeviceFunctionType value, all created in the constructor.
        /// RefreshDeviceInfo indexes it directly by type, so every type it names must have an entry
        /// here.
        /// </summary>
        private Dictionary<DeviceFunctionType, DeviceTypeViewWidget> _deviceTypeViews = new Dictionary<DeviceFunctionType, DeviceTypeViewWidget>();
        private Dictionary<DeviceFunctionType, DeviceSelectionConfig> _deviceSelectionConfigs = new Dictionary<DeviceFunctionType, DeviceSelectionConfig>();
        public delegate void DeviceConfigChangeEventHandler(DeviceSelectionConfig devConfig);
        /// <summary>
        /// Raised once for each Skip, Lock or Auto press in any widget, carrying the function type
        /// that widget belongs to.
        /// </summary>
        public event DeviceConfigChangeEventHandler OnDeviceConfigured;
        public DeviceSelectionView(string title, SizeF scale)
        {
            Title = title;
            Centered = true;
            // This is a non visible container aligned to the middle of the screen where all the other elements will be located
            InteractiveContainerElement container = new InteractiveContainerElement();
            // The outer container is centred in this view and sized as a fraction of it. For a
            // 1280×720 view and a scale of 0.8×0.9, it covers 1024×648.
            container.Position = new PointF(Size.Width * 0.5f, Size.Height * 0.5f);
            container.Size = new SizeF(Size.Width * scale.Width, Size.Height * scale.Height);
            container.Centered = true;
            // Title
            SizeF titleSizePanel = new SizeF(container.Size.Width, Configuration.TitleHeight);
            // The main panel takes the height left under the title bar and starts directly below
            // it.
            SizeF mainPanelSize = new SizeF(container.Size.Width, container.Size.Height - Configuration.TitleHeight);
            PointF mainPanelPos = new PointF(0, Configuration.TitleHeight);
            InteractiveContainerElement titlePanel = new InteractiveContainerElement(PointF.Empty, titleSizePanel, Configuration.TitleBkgColor);
            titlePanel.Centered = false;
            // The logo is 70% of the title bar height, with a width of 1.32 times that. For a
            // 50-unit bar it is 46.2×35, and the Y offset (50-35)/2 = 7.5 centres it vertically.
            SizeF logoSize = new SizeF(titleSizePanel.Height * 1.32f * 0.7f, titleSizePanel.Height * 0.7f);
            CustomSprite logo = new CustomSprite("Scripts\\mod_textures\\gtbikevlogo.png",
                                                 logoSize,
                                                 new PointF(Configuration.TitleMargin.Width, (titlePanel.Size.Height - logoSize.Height) / 2));
            titlePanel.Items.Add(logo);
            // The title text starts one margin to the right of the logo's right edge.
            TextElement titleText = new TextElement(Title, new PointF(logo.Position.X + logo.Size.Width + Configuration.TitleMargin.Width,
                                                    titlePanel.Position.Y + Configuration.TitleMargin.Height), 1.0f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left);
            titlePanel.Items.Add(titleText);

            _mainPanel = new InteractiveContainerElement(mainPanelPos, mainPanelSize, Configuration.MainPanelBkgColor);
            _mainPanel.Visible = true;
            _mainPanel.Centered = false;

            int itemNum = 0;
            // Each function type gets a widget on a three-column grid: column itemNum % 3 and row
            // itemNum / 3. Each cell is 32% of the panel wide and 40% high, plus a 10-unit gap.
            foreach (DeviceFunctionType functionType in Enum.GetValues(typeof(DeviceFunctionType)))
            {
                // Reaching RunningSpeed resets the counter to 1, so RunningSpeed lands on the
                // second cell and any later types continue from the third. Widgets that share a
                // cell are told apart only by the Visible flags that RefreshDeviceInfo sets.
                if (functionType == DeviceFunctionType.RunningSpeed)
                    itemNum = 1;
                // Example: itemNum 4 gives column 1 and row 1, so x = 5 + (0.32W + 10) and y = 10
                // + (0.4H + 10).
                PointF pos = new PointF(5 + (itemNum % 3) * ((mainPanelSize.Width * 0.32f) + 10), 10 + (itemNum / 3) * ((mainPanelSize.Height * 0.4f) + 10));
                // The 0.32×0.4 scale matches the cell spacing above, so each widget sizes itself
                // to one cell of the main panel.
                _deviceTypeViews[functionType] = new DeviceTypeViewWidget(DeviceInfo.DataProviderTypeName[functionType], functionType, pos, mainPanelSize, new SizeF(0.32f, 0.4f));
                // Each widget stays hidden until RefreshDeviceInfo decides its type applies to the
                // current sport.
                _deviceTypeViews[functionType].Visible = false;
                _deviceTypeViews[functionType].Centered = false;
                _deviceTypeViews[functionType].OnDeviceSelected += DeviceSelectionView_OnDeviceSelected;
                _mainPanel.Items.Add(_deviceTypeViews[functionType]);
                itemNum++;        
            }

            // Placed at the horizontal middle of the main panel, one button height above its
            // bottom edge.
            Button okButton = new Button(new PointF(_mainPanel.Size.Width * 0.5f, _mainPanel.Size.Height - Configuration.ButtonSize.Height),
                Configuration.ButtonSize, Utils.Format(Properties.Strings.OKButton), Configuration.ButtonColor);
            okButton.HoverColor = Configuration.HoveringColor;
            okButton.TextColor = Color.Black;
            okButton.HoverTextColor = Color.White;
            okButton.UpdateColors();
            _mainPanel.Items.Add(okButton);

            container.Items.Add(titlePanel);
            container.Items.Add(_mainPanel);
            this.Items.Add(container);

            okButton.OnRelease += (InteractiveContainerElement element, PointF relPos, bool rightButton) =>
            {
                Close();
            };

            //----------------------------------------------------
            this.OnClose += (object o, EventArgs e) =>
            {
                Close();
            };
            this.OnKeyPressed += MainPanel_OnKeyPress;

        }

        private void DeviceSelectionView_OnDeviceSelected(InteractiveContainerElement element, IDeviceInfo deviceInfo, DeviceSelectionAction action)
        {
            // The widget that fired is mapped back to its function type by a linear search of the
            // dictionary. If no widget matches, FirstOrDefault yields the enum's default value.
            DeviceFunctionType type = _deviceTypeViews.Keys.Where(d => _deviceTypeViews[d] == element).FirstOrDefault();

            // For Auto, the widget passes a null device, so listeners must accept a null
            // DeviceInfo.
            OnDeviceConfigured?.Invoke(new DeviceSelectionConfig() { DeviceFunction = type, DeviceInfo = deviceInfo, Action = action });
        }

        private void MainPanel_OnKeyPress(InteractiveContainerElement element, System.Windows.Forms.Keys keyPressed)
        {
            if (keyPressed == System.Windows.Forms.Keys.Return ||
                keyPressed == System.Windows.Forms.Keys.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Pushes current readings and per-type flags into the widgets. Nothing changes unless
        /// DataTransceiver.IsDTOK, so the widgets keep what they last showed, which at start means
        /// hidden.
        /// </summary>
        private void RefreshDeviceInfo()
        {
            if (DataTransceiver.IsDTOK)
            {
                // HeartRate, Controls and Cadence are shown for every sport. The remaining widgets
                // depend on DataTransceiver.Sport, and a sport other than the three handled below
                // leaves them as they were.
                _deviceTypeViews[DeviceFunctionType.HeartRate].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.HeartRate), DataTransceiver.HeartRate.ToString() + " ppm");
                _deviceTypeViews[DeviceFunctionType.HeartRate].Visible = true;
                // Auto is set before Lock. The AutoStatus setter refreshes the status text only
                // when true, while LockStatus always refreshes it, so setting Lock second makes
                // the text reflect both flags.
                _deviceTypeViews[DeviceFunctionType.HeartRate].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.HeartRate);
                _deviceTypeViews[DeviceFunctionType.HeartRate].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.HeartRate);
                _deviceTypeViews[DeviceFunctionType.HeartRate].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.HeartRate);

                _deviceTypeViews[DeviceFunctionType.Controls].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Controls), "");
                _deviceTypeViews[DeviceFunctionType.Controls].Visible = true;
                _deviceTypeViews[DeviceFunctionType.Controls].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.Controls);
                _deviceTypeViews[DeviceFunctionType.Controls].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.Controls);
                _deviceTypeViews[DeviceFunctionType.Controls].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.Controls);

                // A cadence of 255 is treated as no reading and shown as "--".
                string cadenceText = DataTransceiver.Cadence_rpm == 255 ? "--" : DataTransceiver.Cadence_rpm.ToString();
                _deviceTypeViews[DeviceFunctionType.Cadence].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Cadence), cadenceText + " rpm");
                _deviceTypeViews[DeviceFunctionType.Cadence].Visible = true;
                _deviceTypeViews[DeviceFunctionType.Cadence].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.Cadence);
                _deviceTypeViews[DeviceFunctionType.Cadence].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.Cadence);
                _deviceTypeViews[DeviceFunctionType.Cadence].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.Cadence);

                if (DataTransceiver.Sport == DataTransceiver.SportType.SPORT_TYPE_CYCLING)
                {
                    // A power of -1 is treated as no reading and shown as "--".
                    string powerText = DataTransceiver.Power_w == -1 ? "--" : DataTransceiver.Power_w.ToString();
                    _deviceTypeViews[DeviceFunctionType.Power].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Power), powerText + " w");
                    _deviceTypeViews[DeviceFunctionType.Power].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.Power].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.Power);
                    _deviceTypeViews[DeviceFunctionType.Power].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.Power);
                    _deviceTypeViews[DeviceFunctionType.Power].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.Power);

                    _deviceTypeViews[DeviceFunctionType.Resistance].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Resistance), "");
                    _deviceTypeViews[DeviceFunctionType.Resistance].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.Resistance].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.Resistance);
                    _deviceTypeViews[DeviceFunctionType.Resistance].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.Resistance);
                    _deviceTypeViews[DeviceFunctionType.Resistance].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.Resistance);

                    // The steering angle is read in tenths of a degree, so 125 is shown as 12.5
                    // deg. The invalid marker is shown as 0.
                    float steering = DataTransceiver.SteeringAngle == Ble.Devices.Services.SterzoService.INVALID_STEERING_ANGLE ? 0.0f : DataTransceiver.SteeringAngle / 10.0f;
                    _deviceTypeViews[DeviceFunctionType.Steering].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Steering), steering.ToString() + " deg");
                    _deviceTypeViews[DeviceFunctionType.Steering].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.Steering].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.Steering);
                    _deviceTypeViews[DeviceFunctionType.Steering].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.Steering);
                    _deviceTypeViews[DeviceFunctionType.Steering].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.Steering);

                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].Visible = false;
                }
                else if (DataTransceiver.Sport == DataTransceiver.SportType.SPORT_TYPE_RUNNING)
                {
                    _deviceTypeViews[DeviceFunctionType.Power].Visible = false;
                    _deviceTypeViews[DeviceFunctionType.Resistance].Visible = false;
                    _deviceTypeViews[DeviceFunctionType.Steering].Visible = false;

                    // Speed in m/s is converted to pace and formatted, then suffixed with min/Mile
                    // or min/Km depending on Config.Imperial.
                    string unitText = Utils.FormatPace(Utils.SpeedToPace(DataTransceiver.Speed_ms, Config.Imperial)) + " " + (Config.Imperial ? " min/Mile" : " min/Km");
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].SetInfo(DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.RunningSpeed), unitText);
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].AutoStatus = DeviceInfo.IsDeviceFunctionAuto(DeviceFunctionType.RunningSpeed);
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].LockStatus = DeviceInfo.IsDeviceFunctionLocked(DeviceFunctionType.RunningSpeed);
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].SkipStatus = DeviceInfo.IsDeviceFunctionSkippable(DeviceFunctionType.RunningSpeed);
                }
                else if (DataTransceiver.Sport == DataTransceiver.SportType.SPORT_TYPE_CYCLING_FE_ERG)
                {
                    // In this mode, Power and RunningSpeed are shown with no device, so
                    // SetInfo(null) displays the no-source text. Both are forced locked with Auto
                    // and Skip turned off, and Resistance is hidden.
                    _deviceTypeViews[DeviceFunctionType.Power].SetInfo(null, "");
                    _deviceTypeViews[DeviceFunctionType.Power].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.Power].AutoStatus = false;
                    _deviceTypeViews[DeviceFunctionType.Power].LockStatus = true;
                    _deviceTypeViews[DeviceFunctionType.Power].SkipStatus = false;

                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].SetInfo(null, "");
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].Visible = true;
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].AutoStatus = false;
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].LockStatus = true;
                    _deviceTypeViews[DeviceFunctionType.RunningSpeed].SkipStatus = false;

                    _deviceTypeViews[DeviceFunctionType.Resistance].SetInfo(null, "");
                    _deviceTypeViews[DeviceFunctionType.Resistance].Visible = false;
                }
            }
        }

        /// <summary>
        /// Showing the view starts the looped MinigameTransitionIn screen effect, and hiding it
        /// stops the effect, so the effect follows visibility.
        /// </summary>
        public override bool Visible
        {
            get { return base.Visible; }
            set
            {
                base.Visible = value;
                if (value)
                {
                    Screen.StartEffect(ScreenEffect.MinigameTransitionIn, 0, true);
                }
                else
                {
                    Screen.StopEffect(ScreenEffect.MinigameTransitionIn);
                }
            }
        }

        /// <summary>
        /// Rebuilds the bar from scratch on each call. It clears the bar, turns mouse buttons off,
        /// creates the container, and fills slots 0 to 3 with the select, cancel, right and left
        /// phone controls and their localized labels. The movie is requested only once.
        /// </summary>
        public void ShowInstructionalButtons()
        {
            if (_sc == null)
            {
                _sc = Scaleform.RequestMovie("instructional_buttons");
            }
            _sc.CallFunction("CLEAR_ALL");

            _sc.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);

            _sc.CallFunction("CREATE_CONTAINER");
            _sc.CallFunction("SET_DATA_SLOT", 0, Function.Call<string>(Hash._GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)Control.PhoneSelect, 0),
                                                                                                                      Game.GetLocalizedString("HUD_INPUT2"));
            _sc.CallFunction("SET_DATA_SLOT", 1, Function.Call<string>(Hash._GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)Control.PhoneCancel, 0),
                                                                                                                      Game.GetLocalizedString("HUD_INPUT3"));
            _sc.CallFunction("SET_DATA_SLOT", 2, Function.Call<string>(Hash._GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)Control.PhoneRight, 0),
                                                                                                                      Game.GetLocalizedString("HUD_INPUT1B"));
            _sc.CallFunction("SET_DATA_SLOT", 3, Function.Call<string>(Hash._GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)Control.PhoneLeft, 0),
                                                                                                                      Game.GetLocalizedString("HUD_INPUT1B"));
        }

        /// <summary>
        /// Writes one slot into the bar. It needs _sc to have been created by
        /// ShowInstructionalButtons, and the next ShowInstructionalButtons clears it again.
        /// </summary>
        public void DrawInstructionalButton(int slot, Control control, string text)
        {
            _sc.CallFunction("SET_DATA_SLOT", slot, Function.Call<string>(Hash._GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING, 2, (int)control, 0), text);
        }

        /// <summary>
        /// Does nothing while hidden. Device info is refreshed before Draw, and the scaleform bar
        /// is rendered last, after Draw, so it sits over the panel.
        /// </summary>
        public void Update()
        {
            if (!Visible)
                return;
            RefreshDeviceInfo();
            ShowInstructionalButtons();

            // These natives only last one frame, which is why they are called on every Update.
            Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
            Function.Call(Hash.SET_MOUSE_CURSOR_THIS_FRAME);
            ProcessMouse();                   // Set up the mouse events
            ProcessControls();                // Check the enabled controls
            Draw();
            // Disable some controls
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
