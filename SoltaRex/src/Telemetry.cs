/*
 * Builds a JSON telemetry report from the current activity, the connected sensors and the PC, then
 * posts it to a configured endpoint. SendData is the entry point: it calls GetData and, if that
 * returns JSON, posts it and records the outcome in LastTelemetryStatus. The static flag stops a
 * new send from starting while one is running. GetData only builds a report when the transceiver
 * reports it is ready.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace SoltaRex
{
    static class Telemetry
    {
        private const string API_KEY = "?code=YOUR_FUNCTION_KEY";
        /// <summary>
        /// Set before the work starts and cleared only after the post finishes or fails, so
        /// overlapping calls return at once and are dropped, not queued.
        /// </summary>
        private static bool uploadInProgress = false;

        /// <summary>
        /// Holds the HTTP status name of the last post (for example "OK", even for a non-success
        /// code) or "HTTP Error" after an exception.
        /// </summary>
        public static string LastTelemetryStatus { get; private set; } = "Not sent";

        private static string GetData(int distance, int time)
        {
            // Stays empty when the transceiver is not ready, which SendData reads as nothing to
            // send.
            var data = string.Empty;
            if (DataTransceiver.IsDTOK)
            {
                var ant = DataTransceiver.GetANTDeviceInfoDictionary();
                var ble = DataTransceiver.GetBLEDeviceInfoDictionary();
                var tdata = new TelemetryData();
                tdata.machineGuid = Utils.GetRegistryKeyValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
                tdata.userId = Utils.GetMD5Hash(Environment.UserName);
                tdata.activityDistance = distance;
                tdata.activityTime = time;
                tdata.activityType = DataTransceiver.Sport.ToString();
                tdata.devices = new List<TelemetryDeviceData>();
                // Both dictionaries are indexed with every enum value, so each must hold an entry
                // for every sensor type or the lookup throws.
                foreach (DataTransceiver.SENSOR_DEVICE_TYPE deviceType in Enum.GetValues(typeof(DataTransceiver.SENSOR_DEVICE_TYPE)))
                {
                    // An ANT entry takes precedence, so a type present over both radios is
                    // reported once with its ANT details.
                    if (ant[deviceType].Present)
                    {
                        var ddata = new TelemetryDeviceData();
                        ddata.DeviceType = deviceType.ToString();
                        ddata.DeviceId = ant[deviceType].DeviceId;
                        ddata.ManufacturerId = ant[deviceType].ManufacturerId;
                        ddata.ModelNum = ant[deviceType].ModelNum;
                        ddata.SerialNum = ant[deviceType].SerialNum;
                        ddata.SwVersion = ant[deviceType].SwVersion;
                        tdata.devices.Add(ddata);
                    }
                    else if (ble[deviceType].Present)
                    {
                        var ddata = new TelemetryDeviceData();
                        ddata.DeviceType = deviceType.ToString();
                        // Uses only the first two address bytes as the id and throws if the
                        // address is shorter than two bytes, which SendData's catch turns into
                        // "HTTP Error".
                        ddata.DeviceId = BitConverter.ToUInt16(ble[deviceType].DeviceAddress, 0);
                        ddata.ManufacturerId = 0; //BLE device does not have a manufacturer code
                        try
                        {
                            // The unchecked casts keep only the low bits; a model number of 70000
                            // is sent as 4464.
                            ddata.ModelNum = (ushort)ulong.Parse(ble[deviceType].ModelNum);
                            ddata.SerialNum = (ushort)ulong.Parse(ble[deviceType].SerialNum);
                            ddata.SwVersion = (byte)int.Parse(ble[deviceType].SwVersion);
                        }
                        catch
                        {
                            Log.Error("Error parsing device info for telemetry: model " + ble[deviceType].ModelNum + 
                                " serial " + ble[deviceType].SerialNum + " ver " + ble[deviceType].SwVersion);
                        }
                        tdata.devices.Add(ddata);
                    }
                }
                tdata.pcProcessorName = Utils.GetRegistryKeyValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
                tdata.pcScreenResolution = Utils.GetScreenResolution();
                // Null when no region info is found, and then serialized as null.
                tdata.isoCountryCode = Utils.GetRegionInfo()?.ThreeLetterISORegionName;
                tdata.modVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                tdata.osVersion = Utils.GetRegistryKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber") +
                    "." + Utils.GetRegistryKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber") +
                    "." + Utils.GetRegistryKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
                // Packs the UTC time into a 17-digit number (year through milliseconds), which
                // fits in a long.
                tdata.utcTimestampClient = Convert.ToInt64(DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
                data = JsonConvert.SerializeObject(tdata);
            }
            return data;
        }

        public static async void SendData(int distance, int time)
        {
            if (uploadInProgress)
                return;
            uploadInProgress = true;
            try
            {
                var data = GetData(distance, time);
                // An empty result means no post is made and the last status is kept.
                if (data != string.Empty)
                {
                    using var httpClient = new HttpClient();
                    // Sets the protocol for the whole process before the request is sent.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    using (var httpContent = new StringContent(data, Encoding.UTF8, "application/json"))
                    {
                        // Replaces the header StringContent set, so the charset parameter is no
                        // longer sent.
                        httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        // The key is appended as a query string, so the configured URL must not
                        // already carry one.
                        var res = await httpClient.PostAsync(Config.TelemetryURL + API_KEY, httpContent);
                        LastTelemetryStatus = res.StatusCode.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Telemetry not sent: " + ex.Message);
                LastTelemetryStatus = "HTTP Error";
            }
            uploadInProgress = false;
        }

        private class TelemetryData
        {
            public string machineGuid; //non-personal but still "unique" ID per PC
            public string userId;
            public float activityDistance;
            public long activityTime;
            public string activityType;
            public List<TelemetryDeviceData> devices;
            public string pcProcessorName;
            public string pcScreenResolution;
            public string isoCountryCode;
            public string modVersion;
            public string osVersion;
            public long utcTimestampClient;
        }

        private class TelemetryDeviceData
        {
            public String DeviceType;
            public UInt16 DeviceId;
            public UInt16 ManufacturerId;
            public UInt16 ModelNum;
            public UInt16 SerialNum;
            public byte SwVersion;
        }
    }
}
