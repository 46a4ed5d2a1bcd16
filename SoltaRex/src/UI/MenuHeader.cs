/*
 * Draws a header strip each frame from shared static state. It fills a rectangle at Position and
 * Size, puts the logo at its left, and on the right shows three link icons with small LED dots
 * plus one icon per present device type. Callers set Position, Size, bkColor and Visible, then
 * call Draw every frame; nothing is drawn while Visible is false. Position and Size are measured
 * in a space 1080 units tall whose width follows the screen aspect ratio. Draw converts them both
 * to the game's normalized rectangle coordinates and to the 1280 by 720 space the sprites are
 * given in.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;

namespace SoltaRex.UI
{
    public static class MenuHeader
    {
        public static Point Position;
        public static Size Size;
        public static Color bkColor;
        public static bool Visible;
        /// <summary>
        /// Always 1080, since ResolutionMaintainRatio fixes its height; only the width of that size
        /// depends on the resolution.
        /// </summary>
        public static float MENU_BASE_SCREEN_HEIGHT = ResolutionMaintainRatio.Height;
        /// <summary>
        /// Initial width of the base space; Draw recomputes it on every call so a change of aspect
        /// ratio is picked up. At 16:9 it is 1080 × 1.777… = 1920.
        /// </summary>
        public static float menuBaseScreenWidth = MENU_BASE_SCREEN_HEIGHT * LemonUI.Screen.AspectRatio;
        /// <summary>
        /// Returns a size 1080 tall and as wide as the current resolution's aspect ratio gives,
        /// e.g. a 2560×1440 screen yields 1920×1080.
        /// </summary>
        public static SizeF ResolutionMaintainRatio {
            get {

                int screenw = GTA.UI.Screen.Resolution.Width;
                int screenh = GTA.UI.Screen.Resolution.Height;
                float ratio = (float)screenw / screenh;

                return new SizeF(1080f * ratio, 1080f);
            }
        }
        public static void Draw()
        {
            menuBaseScreenWidth = MENU_BASE_SCREEN_HEIGHT * LemonUI.Screen.AspectRatio;
            if (Visible)
            {
                // DRAW_RECT takes the rectangle's centre and size as fractions of the screen,
                // hence the half-size offset and the division by the base width and height.
                // Example at 16:9 (base 1920×1080): Position (0,0) and Size (1920,100) give centre
                // (0.5, 0.0463) and size (1, 0.0926).
                Function.Call(Hash.DRAW_RECT, (Position.X + Size.Width * 0.5f) / menuBaseScreenWidth,
                    (Position.Y + Size.Height * 0.5f) / MENU_BASE_SCREEN_HEIGHT,
                    Size.Width / menuBaseScreenWidth,
                    Size.Height / MENU_BASE_SCREEN_HEIGHT,
                    bkColor.R, bkColor.G, bkColor.B, bkColor.A);

                // The same header box rescaled from the base space to 1280×720, which the sprite
                // sizes and positions below are expressed in; a width of 1920 out of 1920 becomes
                // 1280.
                var drawSize = new SizeF(
                    Size.Width / menuBaseScreenWidth * 1280,
                    Size.Height / MENU_BASE_SCREEN_HEIGHT * 720
                    );
                var drawPos = new PointF(
                    Position.X / menuBaseScreenWidth * 1280,
                    Position.Y / MENU_BASE_SCREEN_HEIGHT * 720
                    );

                string logoTexture = "Scripts\\mod_textures\\gtbikevlogo.png";
                // The logo is 70×53, inset by 2.5% of the header width and centred vertically: a
                // header 100 tall in 720 space puts it 23.5 below the top.
                CustomSprite image = new CustomSprite(
                    logoTexture,
                    new SizeF(70f, 53f),
                    new PointF(drawPos.X + drawSize.Width * 0.025f, drawPos.Y + (drawSize.Height - 53f) / 2),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                const string ICON_ANT_TEXTURE = "Scripts\\mod_textures\\ANT-icon.png";
                const string ICON_BLE_TEXTURE = "Scripts\\mod_textures\\BLE-icon.png";
                const string ICON_NET_TEXTURE = "Scripts\\mod_textures\\NET-icon.png";

                const string GREEN_LED_TEXTURE = "Scripts\\mod_textures\\green_led.png";
                const string RED_LED_TEXTURE = "Scripts\\mod_textures\\red_led.png";
                const string GREY_LED_TEXTURE = "Scripts\\mod_textures\\grey_led.png";


                // Every LED starts grey; only the checks below turn one green or red.
                string antLed = GREY_LED_TEXTURE;
                string bleLed = GREY_LED_TEXTURE;
                string netLed = GREY_LED_TEXTURE;

                const float DEVICE_ICONS_RELATIVE_POS = 0.86f;

                // Device icons and the ANT and BLE LEDs are only updated while IsDTOK holds;
                // otherwise only a receiver error can change the ANT LED, to red, and BLE stays
                // grey.
                if (DataTransceiver.IsDTOK) {
                    int iconSize = 25;
                    int visibleDevices = 0;
                    // Walks every value of the device function enum and draws an icon for each
                    // type with any present device. The icons stack leftwards from 88% of the
                    // width in 27-unit steps (25 icon plus 2 gap), so the third icon shown sits 54
                    // units left of the first.
                    foreach (Devices.DeviceFunctionType deviceType in Enum.GetValues(typeof(Devices.DeviceFunctionType))) {
                        if (Devices.DeviceInfo.IsPresentAny(deviceType)) {
                            image = new CustomSprite(
                                "Scripts\\mod_textures\\" +  Devices.DeviceInfo.DataProviderIconName[deviceType],
                                new SizeF(iconSize, iconSize),
                                new PointF(drawPos.X + drawSize.Width * 0.88f - visibleDevices * (iconSize + 2), drawPos.Y + drawSize.Height * 0.53f),
                                Color.FromArgb(255, 255, 255, 255));
                            image.Draw();
                            visibleDevices++;
                        }
                    }

                    // Green only when that link reports OK, grey otherwise; red never appears on
                    // this branch.
                    antLed = DataTransceiver.IsANTOK ? GREEN_LED_TEXTURE : GREY_LED_TEXTURE;
                    bleLed = DataTransceiver.IsBLEOK ? GREEN_LED_TEXTURE : GREY_LED_TEXTURE;
                } else if (DataTransceiver.ANTReceiverError){
                    antLed = RED_LED_TEXTURE;
                }

                if (Network.Multiplayer.IsConnected)
                {
                    netLed = GREEN_LED_TEXTURE;
                }

                // Three 32×32 link icons share one row at 8% of the height: ANT at 86% of the
                // width, BLE 36 units left of it and NET 72 left. Each LED sits 25 units right of
                // its icon and slightly lower, at 10%.
                image = new CustomSprite(
                    ICON_ANT_TEXTURE, 
                    new SizeF(32, 32), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS, drawPos.Y + drawSize.Height * 0.08f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                image = new CustomSprite(
                    antLed,
                    new SizeF(7.424f, 7.200f), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS + 25, drawPos.Y + drawSize.Height * 0.1f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                image = new CustomSprite(
                    ICON_BLE_TEXTURE, 
                    new SizeF(32, 32), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS - 36 , drawPos.Y + drawSize.Height * 0.08f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                image = new CustomSprite(
                    bleLed,
                    new SizeF(7.424f, 7.200f), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS + 25 - 36 , drawPos.Y + drawSize.Height * 0.1f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                image = new CustomSprite(
                    ICON_NET_TEXTURE, 
                    new SizeF(32, 32), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS - 72 , drawPos.Y + drawSize.Height * 0.08f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

                image = new CustomSprite(
                    netLed,
                    new SizeF(7.424f, 7.200f), 
                    new PointF(drawPos.X + drawSize.Width * DEVICE_ICONS_RELATIVE_POS + 25 - 72, drawPos.Y + drawSize.Height * 0.1f),
                    Color.FromArgb(255, 255, 255, 255));
                image.Draw();

            }
        }
    }
}
