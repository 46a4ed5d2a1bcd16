// Stand-in for the ScriptHookVDotNet v3 GTA.Native calls: each native the mod names returns a plain value
// and changes the stand-in world where its name says so (skipping the radio station prints
// "[game] radio: next station"); any other native does nothing.
using System;
using System.Drawing;
using System.Globalization;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// Native function hashes. Names that stand for one native share its value. Values are the game's
    /// hashes where known; the small values are stand-in numbers.
    /// </summary>
    public enum Hash : ulong
    {
        GET_CONTROL_INSTRUCTIONAL_BUTTON = 0x0499D7B09FC9B407,
        GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING = GET_CONTROL_INSTRUCTIONAL_BUTTON,
        _GET_CONTROL_INSTRUCTIONAL_BUTTONS_STRING = GET_CONTROL_INSTRUCTIONAL_BUTTON,
        SET_MOUSE_CURSOR_THIS_FRAME = 0xAAE7CE1D63167423,
        _SET_MOUSE_CURSOR_THIS_FRAME = SET_MOUSE_CURSOR_THIS_FRAME,
        HIDE_HUD_AND_RADAR_THIS_FRAME = 0x719FF505F097FD20,
        DRAW_RECT = 0x3A618A217E5154F0,
        GET_SAFE_ZONE_SIZE = 0xBAF107B6BB2C97F0,
        DISABLE_PLAYER_FIRING = 0x5E6CC07646BBEAB8,
        DELETE_ENTITY = 0xAE3CBE5BF394C9C9,
        DELETE_OBJECT = 0x539E0AE3E6634B9F,
        SET_DRAW_ORIGIN = 0xAA0008F3BBB8F416,
        CLEAR_DRAW_ORIGIN = 0xFF0B610F6BE0D7AF,
        SET_PED_COMPONENT_VARIATION = 0x262B14F48D29DE80,
        APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS = 0x18FF00FC7EFF559E,
        SET_FOLLOW_PED_CAM_VIEW_MODE = 0x5A4F9EDF1673F704,
        GET_FOLLOW_PED_CAM_VIEW_MODE = 0x8D4D46230B2C353A,
        IS_NAVMESH_LOADED_IN_AREA = 1,
        ADD_NAVMESH_REQUIRED_REGION = 2,
        FIND_SPAWN_POINT_IN_DIRECTION = 3,
        GET_POINT_ON_ROAD_SIDE = 4,
        CLEAR_GPS_MULTI_ROUTE = 5,
        START_GPS_MULTI_ROUTE = 6,
        ADD_POINT_TO_GPS_MULTI_ROUTE = 7,
        SET_GPS_MULTI_ROUTE_RENDER = 8,
        NETWORK_GET_PLAYER_ACCOUNT_ID = 9,
        SKIP_RADIO_FORWARD = 10,
        _UPDATE_MOUSE_CONTROLS = 11,
        GET_WIND_SPEED = 0xA8CF1CC0AFCD3F12,
        GET_WIND_DIRECTION = 0x1F400FEF721170DA,
        GET_IS_TASK_ACTIVE = 0xB0760331C7AA4155,
    }

    /// <summary>An argument of a native call.</summary>
    public class InputArgument
    {
        internal readonly object Value;

        internal InputArgument(object value)
        {
            Value = value;
        }

        internal float F => Convert.ToSingle(Value, CultureInfo.InvariantCulture);
        internal int I => Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        internal unsafe void* P => ((IntPtr)Value).ToPointer();

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(byte value) => new InputArgument(value);
        public static implicit operator InputArgument(short value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value?.Handle ?? 0);
        public static implicit operator InputArgument(Player value) => new InputArgument(value?.Handle ?? 0);
        public static unsafe implicit operator InputArgument(void* value) => new InputArgument(new IntPtr(value));
    }

    /// <summary>Calls natives.</summary>
    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default : (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
        }

        private static unsafe object Invoke(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                // A fixed 1 in this stub, whereas the game returns the player's safezone setting.
                case Hash.GET_SAFE_ZONE_SIZE:
                    return 1f;
                case Hash.GET_CONTROL_INSTRUCTIONAL_BUTTON:
                    return "~INPUT_" + a[1].I + "~";
                case Hash.HIDE_HUD_AND_RADAR_THIS_FRAME:
                    StandIn.HudHidden = true;
                    return null;
                case Hash.DRAW_RECT:
                    float w = a[2].F * UI.Screen.Width, h = a[3].F * UI.Screen.Height;
                    StandIn.Draw($"rect at {StandIn.N(a[0].F * UI.Screen.Width - w / 2)},{StandIn.N(a[1].F * UI.Screen.Height - h / 2)} size {StandIn.N(w)}x{StandIn.N(h)} {StandIn.C(Color.FromArgb(a[7].I, a[4].I, a[5].I, a[6].I))}");
                    return null;
                case Hash.DELETE_ENTITY:
                case Hash.DELETE_OBJECT:
                    int* handle = (int*)a[0].P;
                    StandIn.Find(*handle)?.Delete();
                    *handle = 0;
                    return null;
                // Always true in this stub, whereas the game reports whether the navmesh around
                // the area has loaded.
                case Hash.IS_NAVMESH_LOADED_IN_AREA:
                    return true;
                case Hash.GET_IS_TASK_ACTIVE:
                    // 169 is the task that drives a vehicle (CTaskControlVehicle); a running DriveTo has it.
                    return a[1].I == 169 && (StandIn.Find(a[0].I) as Ped)?.Task.Target != null;
                case Hash.FIND_SPAWN_POINT_IN_DIRECTION:
                    Write(a[7], new Vector3(a[0].F, a[1].F, a[2].F) + new Vector3(a[3].F, a[4].F, a[5].F).Normalized * a[6].F);
                    return true;
                // In this stub the given point comes back unchanged, with the ground height from
                // StandIn, instead of a point at the side of a road.
                case Hash.GET_POINT_ON_ROAD_SIDE:
                    Write(a[4], new Vector3(a[0].F, a[1].F, a[2].F));
                    return true;
                case Hash.NETWORK_GET_PLAYER_ACCOUNT_ID:
                    return (100000000 + a[0].I).ToString(CultureInfo.InvariantCulture);
                case Hash.SET_FOLLOW_PED_CAM_VIEW_MODE:
                    StandIn.CamViewMode = a[0].I;
                    return null;
                case Hash.GET_FOLLOW_PED_CAM_VIEW_MODE:
                    return StandIn.CamViewMode;
                case Hash.SKIP_RADIO_FORWARD:
                    Console.WriteLine("[game] radio: next station");
                    return null;
                // Natives not listed here do nothing in this stub, and Call<T> then gives
                // default(T). For example, GET_WIND_SPEED reads 0, where the game returns the
                // current wind.
                default:
                    return null;
            }
        }

        /// <summary>Writes a point on the ground as the game's out-vector: 3 floats, each in an 8-byte slot.</summary>
        private static unsafe void Write(InputArgument target, Vector3 v)
        {
            long* p = (long*)target.P;
            p[0] = p[1] = p[2] = 0;
            *(float*)&p[0] = v.X;
            *(float*)&p[1] = v.Y;
            *(float*)&p[2] = StandIn.Ground(v.Y);
        }
    }
}
