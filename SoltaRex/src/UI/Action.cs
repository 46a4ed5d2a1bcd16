/*
 * Names the menu, dialog, riding, camera and chat actions that keys can be bound to. It also names
 * the three kinds of key press, down, up and long, by which a key event is told apart.
 */
using System.Windows.Forms;

namespace SoltaRex.UI
{
    public enum KeyAction
    {
        MenuKey,
        MenuSelectKey,
        MenuCancelKey,
        MenuUpKey,
        MenuDownKey,
        MenuRightKey,
        MenuLeftKey,
        DialogOKKey,
        DialogCancelKey,
        DebugKey,
        ScreenshotKey,
        AutoPilotKey,
        RadioKey,
        HUDKey,
        DestinationKey,
        SteerCenterKey,
        ERGToggleKey,
        LookBehindKey,
        NextCamKey,
        GearUpKey,
        GearDownKey,
        MultiGearDownKey,
        MultiGearUpKey,
        BrakeReleaseKey,
        ExtraBrakeKey,
        SelectNextBikeKey,
        ChatKey
    }

    public enum KeyPressType
    {
        Down,
        Up,
        Long,
    }
}
