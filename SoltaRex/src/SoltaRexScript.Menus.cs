// SoltaRexScript, menus: the menu and its screens. The menu key opens it, the
// mod's own menu and dialog keys (a Bluetooth controller's included) reach it as frontend controls,
// and its handlers activate the mod, change the bike or the character and choose the devices.
using GTA;
using SoltaRex.Devices;
using SoltaRex.UI;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        private bool wasRiding;

        partial void InitMenus()
        {
            Menus.SetActivateModHandler((sender, args) =>
            {
                if (DataTransceiver.IsDTOK)
                    Deactivate();
                else
                    Activate();
            });
            Menus.SetSelectBikeHandler((sender, args) =>
            {
                Config.SelectedBikeName = args.Object;
                if (DataTransceiver.IsDTOK)
                    MountBike();
            });
            Menus.SetSelectPedHandler((sender, args) =>
            {
                Config.SelectedPedName = args.Object;
                if (DataTransceiver.IsDTOK)
                    MountBike();
            });
            Menus.SetDeviceConfigChangeHandler(DeviceInfo.Configure);

            KeyInputManager.AddKeyAction(KeyAction.MenuKey, p => Menus.Visible = !Menus.Visible);
            AddControlAction(KeyAction.MenuUpKey, Control.FrontendUp);
            AddControlAction(KeyAction.MenuDownKey, Control.FrontendDown);
            AddControlAction(KeyAction.MenuLeftKey, Control.FrontendLeft, Control.PhoneLeft);
            AddControlAction(KeyAction.MenuRightKey, Control.FrontendRight, Control.PhoneRight);
            AddControlAction(KeyAction.MenuSelectKey, Control.FrontendAccept);
            AddControlAction(KeyAction.MenuCancelKey, Control.FrontendCancel, Control.PhoneCancel);
            AddControlAction(KeyAction.DialogOKKey, Control.FrontendAccept);
            AddControlAction(KeyAction.DialogCancelKey, Control.PhoneCancel);
        }

        /// <summary>
        /// The action presses the game controls that the menus and dialogs read, for the next frame.
        /// </summary>
        private static void AddControlAction(KeyAction action, params Control[] controls)
        {
            KeyInputManager.AddKeyAction(action, p =>
            {
                foreach (Control control in controls)
                    Game.SetControlValueNormalized(control, 1f);
            });
        }

        partial void TickMenus()
        {
            // The menu opens by itself when the rider gets on the bike.
            if (Riding && !wasRiding && Menus.MenuAutoOpenStatus)
                Menus.Visible = true;
            wasRiding = Riding;

            Menus.Process();
            MenuHeader.Draw();
            Banner.Draw();
        }
    }
}
