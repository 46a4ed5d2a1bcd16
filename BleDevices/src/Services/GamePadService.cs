// Controller keys: the key map (key id to the config's key name) and the vendor key service.
using System;
using System.Collections.Generic;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Key ids of the controller key characteristic (the index in the list) and their names, the ZP_, ZR_, ZC_
    /// and WH_ names of the key settings.
    /// </summary>
    public static class GamePadKeyMap
    {
        /// <summary>
        /// A key as reported: its name and its value (1 for a pressed button).
        /// </summary>
        public class GamePadKey
        {
            public string Name { get; }
            public int AnalogValue { get; }
            /// <summary>
            /// True for a continuous axis that is not a button; every key of this map is a button.
            /// </summary>
            public bool DisabledAsButton => false;

            public GamePadKey(string name, int analogValue)
            {
                Name = name;
                AnalogValue = analogValue;
            }
        }

        private static readonly string[] Names = ("ZP_A ZP_B ZP_Y ZP_Z ZP_UpArrow ZP_DownArrow ZP_LeftArrow ZP_RightArrow ZP_Left_On " +
            "ZP_Left_Shift ZP_Right_Shift ZP_Left_Brake ZP_Right_Brake ZP_Left_Joy ZP_Right_Joy " +
            "ZR_A ZR_B ZR_Y ZR_Z ZR_UpArrow ZR_DownArrow ZR_LeftArrow ZR_RightArrow ZR_Left_On " +
            "ZR_Left_Shift_Up ZR_Left_Shift_Down ZR_Right_Shift_Up ZR_Right_Shift_Down ZR_Left_Joy ZR_Right_Joy " +
            "ZC_Left_Shift ZC_Right_Shift " +
            "WH_Left_Up WH_Left_Down WH_Right_Up WH_Right_Down WH_Left_Shift_Up WH_Left_Shift_Down WH_Left WH_Right").Split(' ');

        /// <summary>
        /// The key with this id and value, or null for an unknown id.
        /// </summary>
        public static GamePadKey Get(int id, int analogValue)
        {
            return id < Names.Length ? new GamePadKey(Names[id], analogValue) : null;
        }
    }

    /// <summary>
    /// Vendor key service: each notification lists the held keys as (key id, value) byte pairs.
    /// </summary>
    public class GamePadService : BLEBaseService
    {
        public static readonly Guid Keys_UUID = ServiceFactory.Vendor(0x0401);

        private Dictionary<int, GamePadKeyMap.GamePadKey> held = new Dictionary<int, GamePadKeyMap.GamePadKey>();

        /// <summary>
        /// Raised for each key that goes down (true) or up (false).
        /// </summary>
        public event Action<GamePadKeyMap.GamePadKey, bool> KeyChanged;

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic != Keys_UUID)
                return;
            var now = new Dictionary<int, GamePadKeyMap.GamePadKey>();
            for (int i = 0; i + 1 < value.Length; i += 2)
            {
                GamePadKeyMap.GamePadKey key = GamePadKeyMap.Get(value[i], value[i + 1]);
                if (key != null)
                    now[value[i]] = key;
            }
            Dictionary<int, GamePadKeyMap.GamePadKey> before = held;
            held = now;
            foreach (var k in before)
                if (!now.ContainsKey(k.Key))
                    KeyChanged?.Invoke(k.Value, false);
            foreach (var k in now)
                if (!before.ContainsKey(k.Key))
                    KeyChanged?.Invoke(k.Value, true);
        }
    }
}
