/*
 * Lists the functions a device can serve and the actions a selection can take for each.
 */
using static SoltaRex.SoltaRexScript;

namespace SoltaRex.Devices
{
    public enum DeviceFunctionType
    {
        Power,
        Resistance,
        Cadence,
        HeartRate,
        Steering,
        Controls,
        RunningSpeed,
    }

    public enum DeviceSelectionAction
    {
        Skip,
        Lock,
        Auto

    }
}
