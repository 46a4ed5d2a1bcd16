/*
 * Draws one card for a single device function: a title bar with the function name and an AUTO or
 * LOCK status, and a body with the device name, its address, the current reading, two icons and
 * Skip, Lock and Auto buttons. The owner feeds the card through SetInfo and the AutoStatus,
 * LockStatus and SkipStatus setters. Each button press raises OnDeviceSelected with this card, a
 * device and the chosen action. The button Enabled flags double as the stored state that
 * printDeviceTypeStatus reads back to pick the status text.
 */
using System;
using System.Linq;
using System.Drawing;
using GTA;
using GTA.UI;
using SoltaRex.Devices;

namespace SoltaRex.UI
{
    internal class DeviceTypeViewWidget : InteractiveContainerElement
    {
        public delegate void DeviceSelectionEventHandler(InteractiveContainerElement container, IDeviceInfo deviceInfo, DeviceSelectionAction action);
        public event DeviceSelectionEventHandler OnDeviceSelected;
        /// <summary>
        /// Holds the device last passed to SetInfo, which is null when there is no source. The Lock
        /// and Skip buttons hand this value out.
        /// </summary>
        IDeviceInfo _deviceInfo = null;
        string _title = "";
        private InteractiveContainerElement _mainPanel = null;
        TextElement _statusText = null;
        TextElement _deviceName = null;
        TextElement _deviceId = null;
        TextElement _deviceValue = null;
        CustomSprite _deviceType = null;
        CustomSprite _deviceTech = null;
        Button _skipDeviceButton;
        Button _lockDeviceButton;
        Button _autoDeviceButton;
        /// <summary>
        /// Indices of the two icon sprites in _mainPanel.Items, so SetInfo can swap new sprite
        /// objects into the same places.
        /// </summary>
        int _deviceTypeItemPosition;
        int _deviceTechItemPosition;

        public DeviceTypeViewWidget(string title, DeviceFunctionType type, PointF pos, SizeF parentSize, SizeF scale)
        {
            _title = title;
            Centered = true;
            // This is a non visible container aligned to the middle of the screen where all the other elements will be located
            InteractiveContainerElement container = new InteractiveContainerElement();
            container.Position = pos;
            container.Size = new SizeF(parentSize.Width * scale.Width, parentSize.Height * scale.Height);
            container.Centered = false;
            // Title
            SizeF titleSizePanel = new SizeF(container.Size.Width, Configuration.TitleHeight * 0.75f);
            SizeF mainPanelSize = new SizeF(container.Size.Width, container.Size.Height - Configuration.TitleHeight * 0.75f);
            PointF mainPanelPos = new PointF(0, Configuration.TitleHeight * 0.75f);
            InteractiveContainerElement titlePanel = new InteractiveContainerElement(PointF.Empty, titleSizePanel, Configuration.TitleBkgColor);
            titlePanel.Centered = false;
            TextElement titleText = new TextElement(_title, new PointF(Configuration.TitleMargin.Width * 0.75f,
                                                    titlePanel.Position.Y + Configuration.TitleMargin.Height * 0.75f), 0.75f * Config.LanguageFontAdjust, Color.White, Config.TitleFont, GTA.UI.Alignment.Left);
            titlePanel.Items.Add(titleText);
            // Right aligned at 97% of the bar width. Only printDeviceTypeStatus writes this text.
            _statusText = new TextElement("", new PointF(titlePanel.Size.Width * 0.97f, titlePanel.Position.Y + Configuration.TitleMargin.Height * 0.65f), 
                                         0.35f * Config.LanguageFontAdjust, Color.LightGray, Config.TitleFont, GTA.UI.Alignment.Right, true, false);
            titlePanel.Items.Add(_statusText);

            _mainPanel = new InteractiveContainerElement(mainPanelPos, mainPanelSize, Configuration.MainPanelBkgColor);
            _mainPanel.Centered = false;

            // Content
            _deviceName = new TextElement("", new PointF(mainPanelSize.Width / 2, 5), 0.5f * Config.LanguageFontAdjust, Color.White, Config.NameTagFont, GTA.UI.Alignment.Center);
            _deviceName.WrapWidth = _mainPanel.Size.Width * 0.98f;
            _deviceId = new TextElement("", new PointF(mainPanelSize.Width / 2, _deviceName.Position.Y + 50), 0.4f * Config.LanguageFontAdjust, Color.White, Config.NameTagFont, GTA.UI.Alignment.Center);
            _deviceValue = new TextElement("", new PointF(mainPanelSize.Width / 2, _deviceId.Position.Y + 22), 0.5f * Config.LanguageFontAdjust, Color.White, Config.HUDMagnitudesFont, GTA.UI.Alignment.Center);
            // The sensor type icon sits 36 units left of centre, and the 30-wide tech icon starts
            // at the centre, leaving a 6-unit gap between them.
            _deviceType = new CustomSprite("Scripts\\mod_textures\\fec-icon.png", 
                                            new SizeF(30, 30),
                                            new PointF(mainPanelSize.Width / 2 - 36, _deviceValue.Position.Y + 22), 
                                            Color.FromArgb(255, 255, 255, 255));
            _deviceType.Centered = false;
            _deviceTech = new CustomSprite("Scripts\\mod_textures\\ble-icon.png", 
                                            new SizeF(30, 30),
                                            new PointF(mainPanelSize.Width / 2, _deviceValue.Position.Y + 22), 
                                            Color.FromArgb(255, 255, 255, 255));
            _deviceTech.Centered = false;

            // Skip, Lock and Auto share one row at 18%, 50% and 82% of the panel width. Each is
            // 30% of the width wide and half the standard button height tall.
            _skipDeviceButton = new Button(new PointF(_mainPanel.Size.Width * 0.18f, _mainPanel.Size.Height - Configuration.ButtonSize.Height * 0.5f),
                                            new SizeF(_mainPanel.Size.Width * 0.3f, Configuration.ButtonSize.Height * 0.5f), "Skip", Configuration.ButtonColor);
            _skipDeviceButton.HoverColor = Configuration.HoveringColor;
            _skipDeviceButton.TextColor = Color.Black;
            _skipDeviceButton.HoverTextColor = Color.White;
            _skipDeviceButton.UpdateColors();

            _lockDeviceButton = new Button(new PointF(_mainPanel.Size.Width * 0.5f,  _mainPanel.Size.Height - Configuration.ButtonSize.Height * 0.5f),
                new SizeF(_mainPanel.Size.Width * 0.3f, Configuration.ButtonSize.Height * 0.5f), "Lock", Configuration.ButtonColor);
            _lockDeviceButton.HoverColor = Configuration.HoveringColor;
            _lockDeviceButton.TextColor = Color.Black;
            _lockDeviceButton.HoverTextColor = Color.White;
            _lockDeviceButton.UpdateColors();

            _autoDeviceButton = new Button(new PointF(_mainPanel.Size.Width * 0.82f, _mainPanel.Size.Height - Configuration.ButtonSize.Height * 0.5f),
                new SizeF(_mainPanel.Size.Width * 0.3f, Configuration.ButtonSize.Height * 0.5f), "Auto", Configuration.ButtonColor);
            _autoDeviceButton.HoverColor = Configuration.HoveringColor;
            _autoDeviceButton.TextColor = Color.Black;
            _autoDeviceButton.HoverTextColor = Color.White;
            _autoDeviceButton.UpdateColors();

            _mainPanel.Items.Add(_deviceName);
            _mainPanel.Items.Add(_deviceId);
            _mainPanel.Items.Add(_deviceValue);
            _mainPanel.Items.Add(_deviceTech);
            _mainPanel.Items.Add(_deviceType);
            _mainPanel.Items.Add(_skipDeviceButton);
            _mainPanel.Items.Add(_lockDeviceButton);
            _mainPanel.Items.Add(_autoDeviceButton);
            // Recorded after all items are added. SetInfo does RemoveAt followed by Insert at the
            // same index, so the list length and these indices never change.
            _deviceTypeItemPosition = _mainPanel.Items.IndexOf(_deviceType);
            _deviceTechItemPosition = _mainPanel.Items.IndexOf(_deviceTech);

            container.Items.Add(titlePanel);
            container.Items.Add(_mainPanel);
            this.Items.Add(container);

            // Auto sends a null device. Lock and Skip send the device currently shown, which can
            // also be null.
            _autoDeviceButton.OnRelease += (InteractiveContainerElement e, PointF p, bool b) =>
            {
                OnDeviceSelected?.Invoke(this, null, DeviceSelectionAction.Auto);
            };

            _lockDeviceButton.OnRelease += (InteractiveContainerElement e, PointF p, bool b) =>
            {
                OnDeviceSelected?.Invoke(this, _deviceInfo, DeviceSelectionAction.Lock);
            };

            _skipDeviceButton.OnRelease += (InteractiveContainerElement e, PointF p, bool b) =>
            {
                OnDeviceSelected?.Invoke(this, _deviceInfo, DeviceSelectionAction.Skip);
            };

        }

        /// <summary>
        /// Sets the card's text and replaces both icons. Each call creates new CustomSprite
        /// objects, so the old ones must be swapped out of Items at the recorded indices for the
        /// new ones to be drawn.
        /// </summary>
        public void SetInfo(IDeviceInfo deviceInfo, string reading)
        {
            _deviceInfo = deviceInfo;
            if (deviceInfo == null)
            {
                _deviceName.Caption = Utils.Format(Properties.Strings.NoSource);
                _deviceId.Caption = "";
                // With no device, the name shows the no-source string and both icons fall back to
                // the no-profile image.
                _deviceType = new CustomSprite("Scripts\\mod_textures\\noprofile_400x100.png", _deviceType.Size, _deviceType.Position);
                _deviceTech = new CustomSprite("Scripts\\mod_textures\\noprofile_400x100.png", _deviceTech.Size, _deviceTech.Position);
                _deviceValue.Caption = "";
            }
            else
            {
                _deviceName.Caption = deviceInfo.Name;
                _deviceId.Caption = "";
                // Each address byte is prepended as hex, so the bytes appear in reverse order:
                // {0x01, 0xAB} gives "AB 01 ".
                foreach (byte b in deviceInfo.Address)
                {
                    _deviceId.Caption = string.Format("{0:X2} ", b) + _deviceId.Caption;
                }
                // Icon file names come from the enum names: the sensor type in lower case and the
                // data source in upper case. An Unknown data source uses the no-profile image
                // instead.
                _deviceType = new CustomSprite("Scripts\\mod_textures\\" + deviceInfo.SensorType.ToString().ToLower() + "-icon.png", _deviceType.Size, _deviceType.Position);
                if (deviceInfo.DataSourceType != DataSource.Unknown)
                    _deviceTech = new CustomSprite("Scripts\\mod_textures\\" + deviceInfo.DataSourceType.ToString().ToUpper() + "-icon.png", _deviceTech.Size, _deviceTech.Position);
                else
                    _deviceTech = new CustomSprite("Scripts\\mod_textures\\noprofile_400x100.png", _deviceTech.Size, _deviceTech.Position);

                _deviceValue.Caption = reading;
            }
            _mainPanel.Items.RemoveAt(_deviceTypeItemPosition);
            _mainPanel.Items.Insert(_deviceTypeItemPosition, _deviceType);
            _mainPanel.Items.RemoveAt(_deviceTechItemPosition);
            _mainPanel.Items.Insert(_deviceTechItemPosition, _deviceTech);
        }

        /// <summary>
        /// Derives the status text from the button states. A disabled Auto button gives AUTO;
        /// otherwise a disabled Lock button with a device gives LOCK; anything else clears the
        /// text.
        /// </summary>
        private void printDeviceTypeStatus()
        {
            if (!_autoDeviceButton.Enabled)
                _statusText.Caption = "AUTO";
            else
            {
                if (!_lockDeviceButton.Enabled && _deviceInfo != null)
                    _statusText.Caption = "LOCK";
                else
                    _statusText.Caption = "";
            }
        }

        public bool AutoStatus
        {
            set
            {
                // Turning Auto on disables the Auto button. The text is refreshed only when
                // turning on, so after turning Auto off, the text is only updated by a later
                // LockStatus set.
                _autoDeviceButton.Enabled = !value;
                if (value)
                    printDeviceTypeStatus();
            }
        }

        public bool LockStatus
        {
            set
            {
                // Turning Lock on disables the Lock button, and every set refreshes the status
                // text.
                _lockDeviceButton.Enabled = !value;
                printDeviceTypeStatus();
            }
        }

        public bool SkipStatus
        {
            set
            {
                // Unlike the other two setters, the value maps straight to Enabled, so true makes
                // Skip clickable.
                _skipDeviceButton.Enabled = value;
            }
        }

    }
}
