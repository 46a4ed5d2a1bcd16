/*
 * Turns cadence and the selected gear ratio into a speed, asks a caller-supplied function for the
 * power at that speed, and ramps the result into TargetPower. The constructor reads the mode and
 * ratios from a comma-separated string; GearUp, GearDown and GearReset move the index and go
 * through ChangeGear, which turns Auto into TempManual on outside shifts or sends the ratio on in
 * Native mode. Update, called repeatedly, shifts by itself in Auto to keep power inside a zone
 * band and returns TempManual to Auto after ten seconds without a shift. PowerCalculationFunction
 * must be assigned before Update is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoltaRex.Workouts;

namespace SoltaRex
{
    internal class VirtualGearBox
    {
        private const int TIME_TO_REVERT_TO_AUTO_MS = 10000;
        private const float MAX_POWER_CHANGE_RATE_WATTS_PER_SECOND = 40f;

        private float[] _gearRatioArray;
        private byte _gearIndex;
        private bool _gearingChanged;
        private float _gearSpeed_ms;
        /// <summary>
        /// Latest computed target; the separate ramped value below is what TargetPower reports, and
        /// it lags behind rises.
        /// </summary>
        private float _virtualTargetPower_w;
        private float _currentVirtualTargetPower_w;
        private float _deltaPower_w;
        private long _lastClutchTime;
        private long _lastGearTime;
        /// <summary>
        /// Gear that GearReset and Auto-mode Reset return to; it stays 0 when there are two or
        /// fewer ratios.
        /// </summary>
        private byte _middleGear;

        public event GearChanged OnGearChanged;
        public delegate void GearChanged(byte currentGear, byte previousGear);

        public enum GearingType
        {
            None = 0,
            Manual,
            Auto,
            TempManual,
            Native
        };

        public byte GearIndex 
        { 
            get 
            {
                return _gearIndex;
            }

            private set
            {
                // Out-of-range values are ignored without raising the event; GearDown at index 0
                // wraps the byte to 255, which fails this check, so the gear stays put and
                // GearDown returns false.
                if (value < _gearRatioArray.Length && value >= 0)
                {
                    var previousIndex = _gearIndex;

                    _gearIndex = value;

                    OnGearChanged?.Invoke(_gearIndex, previousIndex);
                }
            }
        }

        public short TargetPower
        {
            get { return (short)Math.Round(_currentVirtualTargetPower_w); }
        }

        public Func<float, bool, float> PowerCalculationFunction  { private get; set; }

        public bool BrakesApplied { get; set; }

        public float GearedSpeed
        {
            get
            {
                return _gearSpeed_ms;
            }
        }

        public GearingType CurrentGearingType { get; set; }

        public bool Enabled
        {
            get { return CurrentGearingType != GearingType.None; }
        }

        #region Public Methods

        private void ChangeGear(byte gearIndex, bool external)
        {
            _gearingChanged = true;

            // A shift not made by Update's automatic logic suspends Auto as TempManual until
            // Update reverts it.
            if (external && CurrentGearingType == GearingType.Auto)
            {
                CurrentGearingType = GearingType.TempManual;
            }
            else if (CurrentGearingType == GearingType.Native)
            {
                // In Native mode the new gear's ratio is sent out, since Update skips Native and
                // does no power calculation itself.
                DataTransceiver.SendGearRatio(_gearRatioArray[GearIndex]);
            }

            // Starts the gear-change clock that the revert-to-Auto check in Update measures.
            _lastGearTime = Timer.MillisSinceStartup();
        }

        public VirtualGearBox(string configString)
        {
            CurrentGearingType = GearingType.None;
            string[] configStringSplit = configString.Split(',');

            // The mode is read only when at least one more entry follows it; "true" also means
            // Manual, and an unknown word or a lone entry leaves None, which disables the box.
            if(configStringSplit.Length >= 2)
            {
                if (configStringSplit[0].ToLower() == "true" || configStringSplit[0].ToLower() == "manual")
                {
                    CurrentGearingType = GearingType.Manual;
                }
                else if (configStringSplit[0].ToLower() == "auto")
                {
                    CurrentGearingType = GearingType.Auto;
                }
                else if (configStringSplit[0].ToLower() == "native")
                {
                    CurrentGearingType = GearingType.Native;
                }
            }

            var gearRatios = new List<float>();
            // Ratios start at the second entry and stop at the first one that fails to parse;
            // sorting puts higher ratios at higher indices, e.g. "auto,3.0,1.5,x,2.0" yields [1.5,
            // 3.0].
            for(int i = 1; i < configStringSplit.Length; i++)
            {
                float value = 0.0f;
                if (!float.TryParse(configStringSplit[i], out value))
                {
                    break;
                }
                gearRatios.Add(value);
            }
            gearRatios.Sort();
            _gearRatioArray = gearRatios.ToArray();
            _gearingChanged = false;

            if (_gearRatioArray.Count() > 2)
            {
                // With 10 ratios, 10 / 2.4 - 1 = 3.17, truncated to gear 3; with 3 ratios it is
                // 0.25, giving gear 0.
                _middleGear = ((byte)(_gearRatioArray.Count() / 2.4f - 1));
            }
            _deltaPower_w = 0f;
            _lastGearTime = Timer.MillisSinceStartup();
            _lastClutchTime = Timer.MillisSinceStartup();
            _gearIndex = _middleGear;
        }

        public bool GearUp(bool external = true)
        {
            if (Enabled)
            {
                byte previousIndex = GearIndex;
                GearIndex++;
                if(previousIndex != GearIndex)
                {
                    ChangeGear(GearIndex, external);
                    return true;
                }
            }
            return false;
        }

        public bool GearDown(bool external = true)
        {
            if (Enabled)
            {
                byte previousIndex = GearIndex;
                GearIndex--;
                if(previousIndex != GearIndex)
                {
                    ChangeGear(GearIndex, external);
                    return true;
                }
            }
            return false;
        }

        public bool GearReset(bool external = true)
        {
            if (Enabled)
            {
                var previousIndex = _gearIndex;
                GearIndex = _middleGear;
                if(previousIndex != GearIndex)
                {
                    ChangeGear(GearIndex, external);
                    return true;
                }
            }
            return false;
        }

        public void Reset()
        {
            if (CurrentGearingType == GearingType.Auto)
            {
                // Writes the field directly, so no OnGearChanged event is raised and ChangeGear is
                // not called.
                _gearIndex = _middleGear;
            }

            BrakesApplied = false;
        }

        public void Update(byte cadence, short wheelSize)
        {
            long time = Timer.MillisSinceStartup();
            long clutchTime = time - _lastClutchTime;
            long gearTime = time - _lastGearTime;

            // Runs at most once per 75 ms; _lastClutchTime only advances inside this branch, so
            // clutchTime covers the whole gap since the last effective update and scales the ramp
            // below.
            if (Enabled &&
                CurrentGearingType != GearingType.Native &&
                PowerCalculationFunction != null &&
                clutchTime > 75 && !BrakesApplied)
            {
                short newTargetValue;
                bool resampleGear = false;

                // Should we go back to auto?
                float tempManualWattMaxThreshold = Workout.GetPowerPctFromZone(4) * Config.UserFTP;
                float tempManualWattMinThreshold = Workout.GetPowerPctFromZone(0) * Config.UserFTP;

                if (gearTime > TIME_TO_REVERT_TO_AUTO_MS &&
                    CurrentGearingType == GearingType.TempManual &&
                    _currentVirtualTargetPower_w >= tempManualWattMinThreshold &&
                    _currentVirtualTargetPower_w <= tempManualWattMaxThreshold)
                {
                    CurrentGearingType = GearingType.Auto;
                }

                // Each pass recomputes speed and power for the current gear; in Auto it shifts one
                // gear and repeats while power stays outside the band, ending when a shift fails
                // at the top or bottom gear.
                do
                {
                    // For ratio 2.0, cadence 90 and wheelSize 2100: 2.0 × 1.5 × 2.1 = 6.3.
                    _gearSpeed_ms = _gearRatioArray[GearIndex] * (cadence / 60f) * (wheelSize / 1000f);
                    newTargetValue = (short)Math.Round(PowerCalculationFunction(_gearSpeed_ms, true));
                    newTargetValue = Math.Max((short)0, newTargetValue);

                    // Cadence at or below 25, or exactly 255, forces zero power and skips
                    // automatic shifting.
                    if (cadence <= 25 || cadence == 255)
                    {
                        newTargetValue = 0;
                        break;
                    }

                    if (CurrentGearingType == GearingType.Auto)
                    {
                        // Doing work too high: Gear Down
                        if (newTargetValue > tempManualWattMaxThreshold)
                        {
                            // external is false, so this shift keeps the box in Auto instead of
                            // switching to TempManual.
                            resampleGear = GearDown(false);
                        }

                        // Doing work too low: Gear up
                        else if (newTargetValue < tempManualWattMinThreshold)
                        {
                            resampleGear = GearUp(false);
                        }
                    }
                } while (CurrentGearingType == GearingType.Auto && resampleGear && (newTargetValue < tempManualWattMinThreshold || newTargetValue > tempManualWattMaxThreshold));

                // A rise starts a ramp of 40 W per second, while a drop sets the delta to zero so
                // the reported power falls at once.
                if (newTargetValue != _virtualTargetPower_w)
                {
                    if (newTargetValue > _virtualTargetPower_w)
                    {
                        _deltaPower_w = VirtualGearBox.MAX_POWER_CHANGE_RATE_WATTS_PER_SECOND;
                    }
                    else
                    {
                        _deltaPower_w = 0;
                    }
                    _virtualTargetPower_w = newTargetValue;
                }

                if (_deltaPower_w == 0f)
                {
                    if (_currentVirtualTargetPower_w != _virtualTargetPower_w)
                    {
                        _currentVirtualTargetPower_w = _virtualTargetPower_w;
                    }
                    _gearingChanged = false;
                }
                else
                {
                    // The step is rate times elapsed time: after 200 ms the power grows by 40 ×
                    // 0.2 = 8 W; passing the target clamps to it and ends the ramp.
                    _currentVirtualTargetPower_w += (_deltaPower_w * (clutchTime / 1000f));
                    if (_deltaPower_w > 0 && _currentVirtualTargetPower_w > _virtualTargetPower_w ||
                        _deltaPower_w < 0 && _currentVirtualTargetPower_w < _virtualTargetPower_w)
                    {
                        _currentVirtualTargetPower_w = _virtualTargetPower_w;
                        _deltaPower_w = 0;
                    }
                }

                _lastClutchTime = time;
            }
            else if (PowerCalculationFunction == null)
            {
                // Reached whenever the function is unassigned, whatever the mode, so Update throws
                // even on a disabled box.
                throw new Exception("Error in VirtualGearBox: ForceCalculationFunction must be assigned in order to calculate target power");
            }
        }
        #endregion

        public override string ToString()
        {
            var result = CurrentGearingType.ToString();
            foreach (var gr in _gearRatioArray)
            {
                // Output follows the config layout with two decimals, e.g. "Auto, 1.50, 2.00".
                result += ", " + gr.ToString("F2");
            }
            return result;
        }
    }
}
