/*
 * Keeps the rider's latest readings, plus exponentially weighted power and cadence averages that
 * update once per new time value.
 */
using System;

namespace SoltaRex.Workouts
{
    public class WorkoutRiderData
    {
        private const float AVERAGE_WEIGHT = 4f;

        public long Time_s;
        public float Distance_m;
        public int Power = 0;
        public byte Cadence = 0;
        public byte HeartRate = 0;

        private float _powerAverage = 0;
        private float _cadenceAverage = 0;
        private long lastAverageTime = 0;

        public int PowerWeightedAverage { get { return (int)Math.Round(_powerAverage); } }
        public byte CadenceWeightedAverage { get { return (byte)Math.Round(_cadenceAverage); } }

        public void Update(long time, float distance, int power, byte cadence, byte heartRate)
        {
            Time_s = time;
            Distance_m = distance;
            Power = power;
            Cadence = cadence;
            HeartRate = heartRate;

            // Updates at the same or an earlier time leave the averages unchanged.
            if (Time_s > lastAverageTime)
            {
                if (Power != -1)
                {
                    // Each new sample gets a weight of 0.75, so an average of 200 with a sample of
                    // 240 gives 230. A power of -1 and a cadence of 255 count as no reading and
                    // are skipped.
                    _powerAverage = _powerAverage * 0.25f + Power * 0.75f;
                }
                if (Cadence != 255)
                {
                    _cadenceAverage = _cadenceAverage * 0.25f + Cadence * 0.75f;
                }
                lastAverageTime = time;
            }
        }
    }
}
