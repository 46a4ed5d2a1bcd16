/*
 * Tracks the power and cadence a rider should hold at the moment, easing a new power target in
 * from the previous one over repeated Interpolate calls. The setters raise NominalTargetChanged
 * and Interpolate raises InterpolatedTargetChanged, so callers can react to each.
 */
namespace SoltaRex.Workouts
{
    public class WorkoutInstantaneousTarget
    {
        private float InterpolatedPower = 0;
        private float InterpolationSpeed = 0;
        private int InterpolationIterations = 0;

        /// <summary>
        /// Scaled by PowerAdjust as a percentage: 200 W at 110 gives 220.
        /// </summary>
        public int Power { get { return (int)(InterpolatedPower * (PowerAdjust / 100f)); } }
        public bool NoTarget { get; private set; } = false;
        public bool NominalTargetChanged { get; set; } = false;
        public bool InterpolatedTargetChanged { get; set; } = false;

        public int NominalPower { get; private set; } = 0;
        public int PowerToleranceTop { get; private set; } = 0;
        public int PowerToleranceBottom { get; private set; } = 0;

        public byte Cadence { get; private set; } = 0;
        public byte CadenceToleranceTop { get; private set; } = 0;
        public byte CadenceToleranceBottom { get; private set; } = 0;

        public byte PowerAdjust { get; set; } = 100;

        public void SetPowerTarget(int power)
        {
            // Each new target ramps from the previous nominal value, not from the point a running
            // ramp had reached. The step is a thirtieth of the gap, so going from 150 to 240 W
            // moves 3 W per Interpolate call.
            InterpolatedPower = NominalPower;
            NominalPower = power;

            InterpolationSpeed = (NominalPower - InterpolatedPower) / 30;
            InterpolationIterations = 0;
            
            NominalTargetChanged = true;
            InterpolatedTargetChanged = false;
            NoTarget = false;
        }

        public void SetPowerTarget(int power, float tolerance)
        {
            SetPowerTarget(power);

            // Tolerance is a fraction: 200 W with 0.25 gives a band of 150 to 250, truncated to
            // whole watts.
            PowerToleranceTop = (int)(NominalPower * (1f + tolerance));
            PowerToleranceBottom = (int)(NominalPower * (1f - tolerance));
        }

        public void SetPowerTarget(int power, int startPower, int endPower)
        {
            SetPowerTarget(power);

            // Here the band is the start and end power exactly as given.
            PowerToleranceTop = endPower;
            PowerToleranceBottom = startPower;
        }

        public void SetNoTarget()
        {
            NoTarget = true;
            NominalTargetChanged = true;
            this.NominalPower = 0;
        }

        public void ResetNoTarget()
        {
            NoTarget = false;
        }

        public void Interpolate()
        {
            if (InterpolationSpeed != 0)
            {
                InterpolationIterations += 1;
                InterpolatedPower += InterpolationSpeed;
                // The step that passes the nominal value snaps to it and ends the ramp.
                if ((InterpolationSpeed < 0 && InterpolatedPower < NominalPower )|| (InterpolationSpeed > 0 && InterpolatedPower > NominalPower))
                {
                    InterpolationSpeed = 0;
                    InterpolatedPower = NominalPower;
                }
                // Signals on every tenth step and at the end, not on each step.
                if (InterpolationIterations % 10 == 0 || InterpolationSpeed == 0)
                    InterpolatedTargetChanged = true;
            }
        }

        public void SetCadenceTarget(byte cadence, byte tolerance)
        {
            Cadence = cadence;
            // Cadence 0 means no cadence target, so the band is zeroed. Otherwise byte arithmetic
            // wraps, so 250 with a tolerance of 10 gives a top of 4.
            if (cadence == 0)
            {
                CadenceToleranceTop = 0;
                CadenceToleranceBottom = 0;
            }
            else
            {
                CadenceToleranceTop = (byte)(Cadence + tolerance);
                CadenceToleranceBottom = (byte)(Cadence - tolerance);
            }
            NominalTargetChanged = true;
        }
    }
}
