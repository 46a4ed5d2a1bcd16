namespace SoltaRex.Devices
{
    public enum DataSource // Classification of whether device data was read by ANT, Bluetooth Low Energy, etc.
    {
        ANT,
        BLE,
        /// <summary>
        /// Unknown is pinned to -1 so that ANT and BLE keep the values 0 and 1 from their
        /// declaration order.
        /// </summary>
        Unknown = -1,
    };
}
