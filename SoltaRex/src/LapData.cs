/*
 * Collects one lap's statistics from DataTransceiver. The first UpdateAverages call fixes the
 * start time and distance, and every call moves the end values. Readings are sampled into running
 * averages and maxima at most about once per second of lap time.
 */
using System;

namespace SoltaRex
{
    public class LapData
    {
        public ushort PowerAverage
        {
            get { return (ushort)Math.Round(_powerAverage); }
        }
        public ushort PowerMax { get; private set; }
        public byte CadenceAverage
        {
            get { return (byte)Math.Round(_cadenceAverage); }
        }
        public byte CadenceMax { get; private set; }
        public byte HeartRateAverage
        {
            get { return (byte)Math.Round(_heartRateAverage); }
        }
        public byte HeartRateMax { get; private set; }
        public float SpeedAverage
        {
            // Average speed in distance units per second; 0 before any time has elapsed.
            get { return ElapsedTime_ms > 0 ? Distance / (ElapsedTime_ms / 1000.0f) : 0; }
        }

        /// <summary>
        /// 0 until UpdateAverages has run; both ends come from DataTransceiver.RidingTime_ms.
        /// </summary>
        public long ElapsedTime_ms
        {
            get { return _endTime - _startTime; }
        }
        /// <summary>
        /// Rounded difference of the total-distance readings; for example, 1734.8 - 1234.4 = 500.4
        /// gives 500.
        /// </summary>
        public ushort Distance
        {
            get { return (ushort)Math.Round(_endDistance - _startDistance); }
        }

        public LapData()
        {
            _timeInitialized = false;
            _distanceInitialized = false;
        }

        /// <summary>
        /// There is no reset, so values accumulate from the first call for the object's lifetime.
        /// </summary>
        public void UpdateAverages()
        {
            if (!_timeInitialized)
            {
                _startTime = DataTransceiver.RidingTime_ms;
                _timeInitialized = true;
            }
            _endTime = DataTransceiver.RidingTime_ms;

            if (!_distanceInitialized)
            {
                _startDistance = DataTransceiver.TotalDistance_m;
                _distanceInitialized = true;
            }
            _endDistance = DataTransceiver.TotalDistance_m;

            // Samples only when more than 1000 ms of lap time has passed since the last sample.
            if (ElapsedTime_ms > _lastUpdateTime + 1000)
            {
                int power = DataTransceiver.Power_w;
                // Readings of -1 (or 255 for the byte values) and 0 are skipped and don't count as
                // samples.
                if (power != -1 && power != 0)
                {
                    _powerSamples++;
                    // Running mean: with an average of 200 over 2 samples, a reading of 230 gives
                    // (200*2+230)/3 = 210.
                    _powerAverage = ((_powerAverage * (_powerSamples - 1)) + power) / _powerSamples;
                    if (power > PowerMax) PowerMax = (ushort)power;
                }

                byte cadence = DataTransceiver.Cadence_rpm;
                if (cadence != 255 && cadence != 0)
                {
                    _cadenceSamples++;
                    _cadenceAverage = ((_cadenceAverage * (_cadenceSamples - 1)) + cadence) / _cadenceSamples;
                    if (cadence > CadenceMax) CadenceMax = cadence;
                }

                byte heartRate = DataTransceiver.HeartRate;
                if (heartRate != 255 && heartRate != 0)
                {
                    _heartRateSamples++;
                    _heartRateAverage = ((_heartRateAverage * (_heartRateSamples - 1)) + heartRate) / _heartRateSamples;
                    if (heartRate > HeartRateMax) HeartRateMax = heartRate;
                }

                _lastUpdateTime = ElapsedTime_ms;
            }
        }

        bool _timeInitialized;
        long _startTime;
        long _endTime;

        bool _distanceInitialized;
        float _startDistance;
        float _endDistance;

        float _powerAverage;
        long _powerSamples;

        float _heartRateAverage;
        long _heartRateSamples;

        float _cadenceAverage;
        long _cadenceSamples;

        /// <summary>
        /// Lap time, in ms, of the last sample taken.
        /// </summary>
        long _lastUpdateTime;
    }
}
