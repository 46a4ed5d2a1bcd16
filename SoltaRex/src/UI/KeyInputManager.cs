/*
 * Maps configured key names to actions and turns keyboard, game-control and gamepad presses into
 * queued action calls. ConfigInputKeyParser splits each action's configuration string into key
 * names with a press type. The static constructor files every KeyAction under each of its names,
 * in one table per press type. The event handlers look up the pressed name, skip actions that have
 * no function registered through AddKeyAction, and enqueue the function with a parameter; nothing
 * runs until ExecutePendingTasks drains the queue.
 */
using BLE_Receiver;
using GTA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SoltaRex.UI
{
    public class ConfigInputKeyParser
    {

        public class KeyNameAndType
        {
            public string KeyName;
            public KeyPressType PressType;
        }
        public List<KeyNameAndType> EntryList;

        public ConfigInputKeyParser(string configString)
        {

            EntryList = new List<KeyNameAndType>();

            // Entries are comma separated and trimmed. Blank entries, such as the middle of "A,,B"
            // or a trailing comma, are skipped.
            foreach (string i in configString.Split(','))
            {

                var keyEntry = i.Trim();
                if (keyEntry != "")
                {
                    // Key press type (UP/DOWN)
                    KeyPressType keyPressType = KeyPressType.Up;

                    // A suffix of (D), (U) or (L) sets Down, Up or Long, and the name is cut off
                    // at the first '('. An entry with no suffix becomes an Up binding. For
                    // example, "Space(L), Enter" yields Space as Long and Enter as Up. Because the
                    // check is > 0, a marker at the very start is not treated as a suffix.
                    if (keyEntry.IndexOf("(D)") > 0)
                    {
                        keyPressType = KeyPressType.Down;
                        keyEntry = keyEntry.Substring(0, keyEntry.IndexOf('('));
                    }
                    else if (keyEntry.IndexOf("(U)") > 0)
                    {
                        keyPressType = KeyPressType.Up;
                        keyEntry = keyEntry.Substring(0, keyEntry.IndexOf('('));
                    }
                    else if (keyEntry.IndexOf("(L)") > 0)
                    {
                        keyPressType = KeyPressType.Long;
                        keyEntry = keyEntry.Substring(0, keyEntry.IndexOf('('));
                    }

                    EntryList.Add(new KeyNameAndType { KeyName = keyEntry, PressType = keyPressType });
                }
            }
        }
    }

    public static class KeyInputManager
    {
        /// <summary>
        /// Goes from press type to key name to the actions bound to that key. One key can trigger
        /// several actions, and one action can have several keys.
        /// </summary>
        private static Dictionary<KeyPressType, Dictionary<String, List<KeyAction>>> ActionsByKeyName;
        /// <summary>
        /// Holds the function for each action. Actions with no entry here are skipped when their
        /// key fires.
        /// </summary>
        private static Dictionary<KeyAction, Action<int>> KeyActions;

        private class ActionAndParameter
        {
            public Action<int> Action;
            public int Parameter;
        }
        private static ConcurrentQueue<ActionAndParameter> PendingActions;
        private static ConcurrentDictionary<string, bool> LongPressedKeys = new ConcurrentDictionary<string, bool>();

        static KeyInputManager()
        {
            ActionsByKeyName = new Dictionary<KeyPressType, Dictionary<string, List<KeyAction>>>();
            KeyActions = new Dictionary<KeyAction, Action<int>>();
            PendingActions = new ConcurrentQueue<ActionAndParameter>();

            ActionsByKeyName.Add(KeyPressType.Down, new Dictionary<string, List<KeyAction>>());
            ActionsByKeyName.Add(KeyPressType.Up, new Dictionary<string, List<KeyAction>>());
            ActionsByKeyName.Add(KeyPressType.Long, new Dictionary<string, List<KeyAction>>());

            // Every KeyAction value is looked up in Config by its enum name, so all three tables
            // are filled before any handler can use them.
            foreach (KeyAction i in Enum.GetValues(typeof(KeyAction)))
            {
                ConfigInputKeyParser cikp = new ConfigInputKeyParser(Config.GetKeyByActionName(i.ToString()));
                foreach (ConfigInputKeyParser.KeyNameAndType e in cikp.EntryList)
                {
                    if (!ActionsByKeyName[e.PressType].ContainsKey(e.KeyName))
                        ActionsByKeyName[e.PressType].Add(e.KeyName, new List<KeyAction>());
                    ActionsByKeyName[e.PressType][e.KeyName].Add(i);
                    Log.Verbose(String.Format("Added key {0} for action {1} on {2}", e.KeyName, i, e.PressType));
                }
            }
        }

        public static void OnKeyBoardKeyDown(object sender, KeyEventArgs e)
        {

            // controller keys
            foreach (string i in ActionsByKeyName[KeyPressType.Down].Keys)
            {
                // Game controls bound for Down are polled with IsControlJustPressed inside this
                // handler, so they are checked only when a keyboard key-down event arrives. Names
                // that don't parse as a GTA.Control are ignored here.
                if (Enum.TryParse(i, out GTA.Control keyCode) && Game.IsControlJustPressed(keyCode))
                {
                    foreach (var action in ActionsByKeyName[KeyPressType.Down][keyCode.ToString()])
                        if (KeyActions.ContainsKey(action))
                            AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = 0 });
                }
            }

            // keyboard keys
            if (ActionsByKeyName[KeyPressType.Down].ContainsKey(e.KeyCode.ToString()))
            {
                // Keyboard bindings are matched by the Keys enum name of the pressed key. Both
                // keyboard and control actions receive parameter 0.
                foreach (var action in ActionsByKeyName[KeyPressType.Down][e.KeyCode.ToString()])
                    if (KeyActions.ContainsKey(action))
                        AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = 0 });
            }

        }

        public static void OnKeyBoardKeyUp(object sender, KeyEventArgs e)
        {

            // controller keys
            foreach (string i in ActionsByKeyName[KeyPressType.Up].Keys)
            {
                if (Enum.TryParse(i, out GTA.Control keyCode) && Game.IsControlJustReleased(keyCode))
                {
                    foreach (var action in ActionsByKeyName[KeyPressType.Up][keyCode.ToString()])
                        if (KeyActions.ContainsKey(action))
                            AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = 0 });
                }
            }

            // keyboard keys
            if (ActionsByKeyName[KeyPressType.Up].ContainsKey(e.KeyCode.ToString()))
            {
                foreach (var action in ActionsByKeyName[KeyPressType.Up][e.KeyCode.ToString()])
                    if (KeyActions.ContainsKey(action))
                        AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = 0 });
            }

        }

        public static void OnKeyPadKeyDown(BLE_Receiver.BLEReceiverDeviceInfo di, Guid suuid, Ble.Devices.Services.GamePadKeyMap.GamePadKey gpkey, bool longPress)
        {
            // A long press is looked up in the Long table and a normal press in the Down table.
            // Gamepad actions receive the key's AnalogValue as their parameter.
            KeyPressType pressType = longPress ? KeyPressType.Long : KeyPressType.Down;
            if (gpkey.DisabledAsButton)
            {
                // it's a continuous value (ie throttle), not handled as a button
                return;
            }
            else
            {
                // The long-press flag is set even when the key has no Long binding; the key-up
                // handler removes it on release.
                if (longPress)
                    LongPressedKeys[gpkey.Name] = true;

                if (ActionsByKeyName[pressType].ContainsKey(gpkey.Name))
                {
                    foreach (var action in ActionsByKeyName[pressType][gpkey.Name])
                        if (KeyActions.ContainsKey(action))
                            AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = gpkey.AnalogValue });
                }
            }

        }

        public static void OnKeyPadKeyUp(BLE_Receiver.BLEReceiverDeviceInfo di, Guid suuid, Ble.Devices.Services.GamePadKeyMap.GamePadKey gpkey, long timePressed)
        {
            if (gpkey.DisabledAsButton)
            {
                //its a continuous value (ie throttle), not handled as a button
                return;
            }
            else
            {
                // After a long press, a key with a Long binding has had its action: its Up ones don't fire.
                if (LongPressedKeys.TryRemove(gpkey.Name, out _) && ActionsByKeyName[KeyPressType.Long].ContainsKey(gpkey.Name))
                    return;

                if (ActionsByKeyName[KeyPressType.Up].ContainsKey(gpkey.Name))
                {
                    foreach (var action in ActionsByKeyName[KeyPressType.Up][gpkey.Name])
                        if (KeyActions.ContainsKey(action))
                            AddToPendingActions(new ActionAndParameter { Action = KeyActions[action], Parameter = gpkey.AnalogValue });
                }
            }

        }

        public static void AddKeyAction(KeyAction action, Action<int> function)
        {
            // Dictionary.Add throws if the same action is registered twice, so each action can
            // have only one function.
            KeyActions.Add(action, function);
        }


        private static void AddToPendingActions(ActionAndParameter actionParam)
        {
            PendingActions.Enqueue(actionParam);
        }

        public static void ExecutePendingTasks(object sender, EventArgs e)
        {
            // Drains the queue completely, including items enqueued while it runs, and invokes the
            // actions in the order they were enqueued.
            while (PendingActions.Count > 0)
            {
                if (PendingActions.TryDequeue(out ActionAndParameter action))
                    action.Action.Invoke(action.Parameter);
            }
        }
    }
}
