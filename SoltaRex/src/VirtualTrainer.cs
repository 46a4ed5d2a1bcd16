/*
 * Simulates a bike on a smart trainer: from rider power, terrain, wind, weight and a
 * power-transfer share, it solves for a steady target speed, then moves the reported speed toward
 * that target at a computed acceleration on each Update. The Power setter and every setter that
 * changes a simulation parameter call simulationParamsChanged, which solves the target again with
 * the cubic solver and recomputes the inertia step. Update must be called repeatedly: it advances
 * speed by the elapsed milliseconds, applies an automatic brake after ten seconds without cadence
 * or power, and drives the gear box, which calls PowerFromSpeed to turn speed back into watts.
 */
using System;

namespace SoltaRex
{
    internal class VirtualTrainer
    {
        /// <summary>
        /// Only a changed value solves the target speed again; writing the same power does nothing,
        /// and Cadence has no such hook.
        /// </summary>
        public ushort Power { get => _power; set { if (_power != value) { _power = value; simulationParamsChanged(); } } }
        public byte Cadence { get; set; }
        /// <summary>
        /// Fixed at DEFAULT_WHEEL_SIZE; Update passes it to the gear box along with the cadence.
        /// </summary>
        public short WheelSize { get { return DEFAULT_WHEEL_SIZE; } }

        /// <summary>
        /// SetBraking multiplies this by the braking level, so a level of 1 gives a rolling
        /// coefficient of 0.05.
        /// </summary>
        public const float BRAKING_FRICTION = 0.05f;
        private const int MAX_NEWTON_ITERATIONS = 10;
        /// <summary>
        /// Serves both as the Newton step size at which iteration stops and as the speed below
        /// which either solver reports 0.
        /// </summary>
        private const float NEWTON_TOLERANCE = 0.05f; // m/s
        public const float MAX_VIRTUAL_SPEED = 25; // m/s
        public const float G_CONST = 9.806f;
        private const float C_WFR = 0.0027f;
        private const float DEFAULT_AIR_DENSITY = 1.275f;
        private const float DEFAULT_AIR_SURFACE = 0.4f;
        private const float DEFAULT_AIR_DRAG = 1.0f;
        private const float DEFAULT_DRAFTING = 1.0f;
        private const float DEFAULT_K_CONST = 0.255f;
        private const float DEFAULT_USER_WEIGHT = 75.0f;
        private const float DEFAULT_BIKE_WEIGHT = 10.0f;
        private const float DEFAULT_FRICTION = 0.004f;
        private const short DEFAULT_WHEEL_SIZE = 2100; // Wheel Size in mm
        /// <summary>
        /// Milliseconds; Update compares this against the time since cadence or power was last
        /// seen.
        /// </summary>
        private const int MAX_TIME_ZERO_CADENCE = 10 * 1000; // 10 segs
        /// <summary>
        /// Steady speed in m/s for the current power and resistances, set by the solvers;
        /// _currentSpeed moves toward it.
        /// </summary>
        private float _targetSpeed;
        private float _currentSpeed;
        /// <summary>
        /// The solvers and the force formula divide this by Utils.MPS_TO_KMH to get m/s.
        /// </summary>
        private sbyte _windSpeed;
        private float _aeroCoefficient;
        private float _totalWeight;
        /// <summary>
        /// Grade as a fraction: SetTerrainResistance divides its percent argument by 100, so 5
        /// becomes 0.05.
        /// </summary>
        private float _currentSlope;
        /// <summary>
        /// Rolling coefficient; it is replaced by 0.5 while the automatic brake holds, and by a
        /// braking level in SetBraking.
        /// </summary>
        private float _currentFriction;

        /// <summary>
        /// Never set to null: callers keep the old value when calculateInertia returns null.
        /// </summary>
        private InertiaValues _inertia;
        /// <summary>
        /// Stays zero until the first Update, which only records the time, so no inertia step spans
        /// the time since construction.
        /// </summary>
        private long _lastInertiaTime;

        private ushort _power;
        private long _lastNonZeroCadenceTime;
        /// <summary>
        /// Last target for which inertia was recomputed, so an unchanged nonzero target skips that
        /// work.
        /// </summary>
        private float _lastTargetSpeed;
        private bool _autoBrakeApplied;
        public bool AutoBrakeEnabled { get; set; } = true;

        /// <summary>
        /// Share of rider power that reaches the wheel, kept within 0.1 to 1 by
        /// SetTransferenceCoefficient.
        /// </summary>
        private float _transferenceCoefficient;

        public VirtualGearBox VirtualGearBox { get; private set; }

        /// <summary>
        /// Takes over gearBox, or the player's Config.VirtualGears when none is given: a bot's
        /// trainer brings a box of its own, so it does not take over the player's power function.
        /// </summary>
        public VirtualTrainer(VirtualGearBox gearBox = null)
        {
            Power = 0;
            Cadence = 0;
            _targetSpeed = 0;
            _currentSpeed = 0;
            _aeroCoefficient = 0.0006885f;
            _totalWeight = DEFAULT_USER_WEIGHT + DEFAULT_BIKE_WEIGHT;
            _currentSlope = 0;
            _currentFriction = DEFAULT_FRICTION;
            _lastInertiaTime = 0;
            // Starts the idle clock at construction, so the automatic brake cannot engage until
            // ten seconds after creation.
            _lastNonZeroCadenceTime = Timer.MillisSinceStartup();
            _autoBrakeApplied = false;
            _transferenceCoefficient = 1.0f;
            _inertia = new InertiaValues();
            VirtualGearBox = gearBox ?? Config.VirtualGears;
            // From here on, the gear box computes watts through this trainer's resistances.
            VirtualGearBox.PowerCalculationFunction = PowerFromSpeed;
        }

        //method for approximation to find the speed
        public float calculateVirtualSpeedNewton(float power, bool keFactor = false)
        {
            // Runs Newton from 22 m/s, and on failure from 11 m/s and then 5.5 m/s, taking the
            // first run that converges. A failed run, or a result below NEWTON_TOLERANCE, yields
            // 0; a result above MAX_VIRTUAL_SPEED is capped at 25 m/s with a warning.
            float speed = 0.0f;
            bool success;
            var firstIterationValue = 22f;
            success = NewtonApproximationSpeedCalculation(power, firstIterationValue, out speed);
            if (!success)
            {
                success = NewtonApproximationSpeedCalculation(power, firstIterationValue * 0.5f, out speed);

                if (!success)
                {
                    success = NewtonApproximationSpeedCalculation(power, firstIterationValue * 0.25f, out speed);
                    
                    if (!success)
                    {
                        Log.Error("(VTR) Newton didn't find speed in 3 attempts");
                    }
                }
            }

            if (speed < NEWTON_TOLERANCE || !success)
            {
                speed = 0;
            }
            else if (speed > MAX_VIRTUAL_SPEED)
            {
                Log.Warning($"(VTR) Calculated speed (newton) exceeds max virtual speed. slope={_currentSlope} fric={_currentFriction} aero={_aeroCoefficient}.");
                speed = MAX_VIRTUAL_SPEED;
            }

            return speed;
        }

        //analytic approach 
        public float calculateVirtualSpeedCubic(float power, bool keFactor = true)
        {
            // Builds the cubic from the forces on the bike. With s the grade, cos and sin belong
            // to the angle whose tangent is s (s = 0.05 gives about 0.9988 and 0.0499), so gravity
            // and rolling resistance are split along the slope. With keFactor set, the
            // kinetic-energy change from _currentSpeed enters as a v² term and a constant;
            // simulationParamsChanged passes false to get the steady-state speed.
            double speed;
            double keFactorValue = keFactor ? 1 : 0;
            double velocidadViento = 0;
            double efFactorValue = 1;

            double cos = 1 / System.Math.Sqrt((_currentSlope * _currentSlope) + 1);
            double sen = _currentSlope * cos;

            double windSpeedms = _windSpeed / Utils.MPS_TO_KMH;

            double a5 = (-0.5) * _totalWeight * (_currentSpeed * _currentSpeed) * keFactorValue / efFactorValue;
            double a6 = 0.5 * _totalWeight * keFactorValue / efFactorValue;
            double a7 = G_CONST * _totalWeight * sen;
            double a8 = G_CONST * _totalWeight * _currentFriction * cos;
            // Aerodynamic power k·(v + w)²·v expands to k·v³ + 2k·w·v² + k·w²·v, which supplies
            // the a, b and c terms.
            double a9 = _aeroCoefficient * (windSpeedms * windSpeedms);
            double a10 = 2 * _aeroCoefficient * windSpeedms;
            double a11 = (_aeroCoefficient);

            // Solves a·v³ + b·v² + c·v + d = 0, where d carries minus the power that reaches the
            // wheel, as in the Newton form, so positive power gives a positive root.
            double d = (-power * _transferenceCoefficient * (1 - velocidadViento)) + a5;
            double c = a7 + a8 + a9;
            double b = a10 + a6;
            double a = a11;

            double[] y = solveCubic(a, b, c, d);
            double sol;

            // Picks the smallest positive root, or the largest root when none is positive. For
            // example, roots -3, 5, 2 move sol from -3 to 5 and then to 2.
            if (y.Length != 0)
            {
                sol = y[0];
                foreach (double yy in y)
                {
                    if (sol > 0)
                    {
                        if ((yy < sol) && (yy > 0))
                        {
                            sol = yy;
                        }
                    }
                    else if (yy > sol) sol = yy;
                }

                // A largest root that is still negative falls below the tolerance here and gives
                // 0; an empty root list also gives 0 below.
                if (sol < NEWTON_TOLERANCE)
                {
                    speed = 0.0f;
                }
                else if (sol > MAX_VIRTUAL_SPEED)
                {
                    Log.Warning($"(VTR) Calculated speed (cubic) exceeds max virtual speed. slope={_currentSlope} fric={_currentFriction} aero={_aeroCoefficient}.");
                    speed = MAX_VIRTUAL_SPEED;
                }
                else
                {
                    speed = sol;
                }
            }
            else
            {
                speed = 0.0;
            }
            return (float)speed;
        }

        public void clearValues()
        {
            // Because this goes through the setter, a nonzero power falling to 0 solves the target
            // again, so the speed then decays.
            Power = 0;
            Cadence = 0;
        }

        public void Update(bool virtualGearsON)
        {
            // Each call advances speed by the milliseconds since the previous call, then checks
            // the automatic brake and drives the gear box.
            long currentTime = Timer.MillisSinceStartup();

            // The first call, with _lastInertiaTime still 0, and any call with no time elapsed,
            // change no speed.
            if (currentTime > _lastInertiaTime && _lastInertiaTime != 0)
            {
                long inertiaElapsedTime = currentTime - _lastInertiaTime;
                applyInertia(inertiaElapsedTime);
            }
            _lastInertiaTime = currentTime;

            // Cadence 255 counts as no reading, like 0. The brake engages only once, after more
            // than MAX_TIME_ZERO_CADENCE ms with both cadence and power idle, and only while
            // AutoBrakeEnabled is set.
            if ((Cadence == 0 | Cadence == 255) && Power == 0)
            {
                if (currentTime - _lastNonZeroCadenceTime > MAX_TIME_ZERO_CADENCE && !_autoBrakeApplied && AutoBrakeEnabled == true)
                {
                    _currentFriction = 0.5f;
                    _autoBrakeApplied = true;
                    simulationParamsChanged();
                }
            }
            else
            {
                // Any pedalling or power lifts the automatic brake, restores the default friction
                // and restarts the idle clock.
                if (_autoBrakeApplied)
                {
                    _autoBrakeApplied = false;
                    _currentFriction = DEFAULT_FRICTION; // Default friction coefficient
                    simulationParamsChanged();
                }
                _lastNonZeroCadenceTime = currentTime;
            }
            // With no cadence reading the gear box is left alone; when stopped with zero cadence,
            // it is reset.
            if (!(Cadence == 255) & virtualGearsON == true)
            {
                if ((Cadence == 0) & (GetSpeed() == 0))
                    VirtualGearBox.Reset();
                else
                    VirtualGearBox.Update(Cadence, WheelSize);
            }
        }

        public float GetSpeed()
        {
            // Returns the inertia-smoothed speed in m/s, not the target.
            return _currentSpeed;
        }

        // Always return virtual speed.
        private bool IsSpeedVirtual()
        {
            return true;
        }

        public bool SetTerrainResistance(float slope, float friction)
        {
            // The comparison is made on the fraction, so passing the same percent and friction
            // again skips the work.
            if (slope / 100 != _currentSlope || friction != _currentFriction)
            {
                // A friction of 0 or below is ignored together with its slope. Under the automatic
                // brake the slope still changes, but the brake friction stays. The method always
                // returns true.
                if (friction > 0) // 0 es neumatico
                {
                    _currentSlope = slope / 100;
                    if (!_autoBrakeApplied)
                        _currentFriction = friction;
                    simulationParamsChanged();
                }
            }

            return true;
        }

        public void SetBraking(float brakingLevel)
        {
            // Braking replaces both the automatic brake and the terrain friction: level 0 sets
            // friction to 0, and level 2 sets it to 0.1.
            _autoBrakeApplied = false;
            _currentFriction = VirtualTrainer.BRAKING_FRICTION * brakingLevel;
            VirtualGearBox.BrakesApplied = (brakingLevel != 0) ? true : false;
            // Unlike simulationParamsChanged, this solve uses the default keFactor of true, so the
            // kinetic-energy terms enter the cubic; it also updates inertia even when the target
            // is unchanged.
            _targetSpeed = calculateVirtualSpeedCubic(_power);
            InertiaValues inertiaSolution = calculateInertia(_targetSpeed);
            _inertia = (inertiaSolution != null) ? inertiaSolution : _inertia;
        }

        public bool SetWindResistance(float KCoeff, sbyte windSpeed, float drafting)
        {
            // The drag coefficient is KCoeff scaled by drafting, so a drafting of 0.5 halves it;
            // only a change in that product or in the wind triggers a new solve.
            if (_aeroCoefficient != KCoeff * drafting || _windSpeed != windSpeed)
            {
                _aeroCoefficient = (KCoeff * drafting);
                _windSpeed = windSpeed;
                simulationParamsChanged();
            }
            return true;
        }

        public bool SetUserSettings(float weight, float bikeWeight)
        {
            // Like the other setters, a weight change recomputes the target speed and inertia.
            if (_totalWeight != weight + bikeWeight)
            {
                _totalWeight = weight + bikeWeight;
                simulationParamsChanged();
            }

            return true;
        }


        public void SetTransferenceCoefficient(float c)
        {
            // Clamps to [0.1, 1], so 1.5 becomes 1 and 0.05 becomes 0.1. A changed value triggers
            // a new solve, since it scales the power in both solvers.
            if (c > 1)
                c = 1;
            if (c < 0.1)
                c = 0.1f;

            if (_transferenceCoefficient != c)
            {
                _transferenceCoefficient = c;
                simulationParamsChanged();
            }
        }

        /// <summary>
        /// Solves v·(k·(v + w)² + R) − P·t = 0 for v by Newton steps, where R combines grade and
        /// rolling coefficient into one force, using the grade directly rather than sin and cos.
        /// Returns false with speed -1 when ten iterations pass without a step smaller than
        /// NEWTON_TOLERANCE.
        /// </summary>
        private bool NewtonApproximationSpeedCalculation(float powerProvided, float initialGuess, out float speed)
        {
            float fvirtual = initialGuess;
            float windSpeedms = _windSpeed/Utils.MPS_TO_KMH;
            float f_vnew, dfdx;
            float nextSpeed = 0;
            float convergedSpeed = 0.0f;
            float terrainFriction = (_currentSlope + _currentFriction) * _totalWeight * G_CONST;
            byte iteration;

            bool solve = false;

            for (iteration = 0; iteration < MAX_NEWTON_ITERATIONS && !solve; iteration++)
            {
                float airSpeed = fvirtual + windSpeedms;

                f_vnew = fvirtual * ((_aeroCoefficient * airSpeed * airSpeed) + terrainFriction) * System.Math.Sign(airSpeed) - powerProvided * _transferenceCoefficient;

                // Derivative of f: k·(v + w)² + 2k·v·(v + w) + R, factored as k·(3v + w)·(v + w) +
                // R.
                dfdx = _aeroCoefficient * ((3 * fvirtual) + windSpeedms) * airSpeed + terrainFriction;

                // On a zero derivative, nextSpeed keeps its last value, which is 0 on the first
                // iteration.
                if (dfdx != 0) // no division by zero error
                {
                    nextSpeed = fvirtual - (f_vnew / dfdx);
                }

                if (System.Math.Abs(nextSpeed - fvirtual) < NEWTON_TOLERANCE)
                {
                    convergedSpeed = nextSpeed;
                    solve = true;
                }
                fvirtual = nextSpeed;
            }

            if (solve)
            {
                speed = convergedSpeed;
            }
            else
            {
                speed = -1;
                Log.Verbose($"(VTR) Newton didn't converge: iters={iteration} guess={initialGuess} fVirtual={fvirtual} f_vNew={nextSpeed} slope={_currentSlope} fric={_currentFriction}");
            }

            return solve;
        }

        /// <summary>
        /// Moves _currentSpeed by acceleration × seconds, never past _targetSpeed in the direction
        /// of travel and never below 0. At 5 m/s with 0.5 m/s² over 200 ms, speed becomes 5.1, or
        /// stops at 5.05 if that is the target.
        /// </summary>
        private void applyInertia(long inertiaElapsedTime)
        {
            float ft = inertiaElapsedTime / 1000.0f; // elapsed time sec

            _currentSpeed = _currentSpeed + _inertia.InertiaAcceleration * ft;

            if (((_inertia.InertiaAcceleration > 0) && (_currentSpeed > _targetSpeed)) ||
                ((_inertia.InertiaAcceleration < 0) && (_currentSpeed < _targetSpeed)))
            {
                _currentSpeed = _targetSpeed;
            }

            if (_currentSpeed < 0)
            {
                _currentSpeed = 0;
            }
        }

        /// <summary>
        /// Returns the acceleration that takes _currentSpeed to targetSpeed, a zero-valued result
        /// when total weight is 0, and null when the two speeds are equal.
        /// </summary>
        private InertiaValues calculateInertia(float targetSpeed)
        {
            InertiaValues iValues = new InertiaValues();
            float targetSpeedPower;
            float currentSpeedPower;
            float friction;

            if (_totalWeight == 0)
            {
                return iValues;
            }

            targetSpeedPower = PowerFromSpeed(targetSpeed);
            currentSpeedPower = PowerFromSpeed(_currentSpeed);
            friction = TargetForceCalculation(_currentSpeed);

            float speedDifference = targetSpeed - _currentSpeed;

            // Slowing comes from the resistive power at the current speed draining the
            // kinetic-energy gap. For 85 kg going from 10 to 8 m/s, the gap is 1530 J, so at 200 W
            // the time is 7.65 s and the acceleration is −2 / 7.65 ≈ −0.26 m/s².
            if (_currentSpeed > targetSpeed) //deceleration
            {
                float ecinetica_actual = 0.5f * _totalWeight * _currentSpeed * _currentSpeed;
                float ecinetica_objetivo = 0.5f * _totalWeight * targetSpeed * targetSpeed;

                float delta_ec = ecinetica_actual - ecinetica_objetivo;

                iValues.InertiaApplicationTime = delta_ec / currentSpeedPower;

                iValues.InertiaAcceleration = speedDifference / iValues.InertiaApplicationTime;

                return iValues;
            }
            else if (_currentSpeed < targetSpeed) //acceleration 
            {
                float currentForce;
                // Powers are compared after truncation to whole watts. When the target needs no
                // more power than the current speed, the pushing force is rider power divided by
                // speed, with speed floored at 0.1 m/s; otherwise a fixed force of 1.5 × (weight +
                // resistive force) is used.
                if (((short)targetSpeedPower <= (short)currentSpeedPower))
                {
                    if (_currentSpeed < 0.1)  // avoid division by zero
                    {
                        currentForce = _power / 0.1f;
                    }
                    else
                    {
                        currentForce = _power / _currentSpeed;
                    }
                }
                else  // Esto puede ser útil para cambios demasiado bruscos de pendiente al comienzo del cálculo.
                {
                    currentForce = (_totalWeight + friction) * 1.5f;
                }

                // Net force divided by mass gives the acceleration; the time is the speed gap
                // divided by that acceleration.
                iValues.InertiaAcceleration = (currentForce - friction) / _totalWeight;
                iValues.InertiaApplicationTime = speedDifference / iValues.InertiaAcceleration;

                return iValues;
            }

            return null;

        }

        /// <summary>
        /// Resistive force in newtons at fspeed: grade force m·g·s, plus drag k·(v + w)² signed by
        /// the relative air speed, plus rolling force μ·m·g.
        /// </summary>
        public float TargetForceCalculation(float fspeed)
        {
            float windSpeedms = _windSpeed / Utils.MPS_TO_KMH;
            float fairSpeed = (fspeed + windSpeedms);


            float fSlope = (_totalWeight) * G_CONST * _currentSlope;

            float fAero = _aeroCoefficient * fairSpeed * fairSpeed * System.Math.Sign(fairSpeed);

            float fFriction = (_currentFriction) * (_totalWeight) * G_CONST;

            return fSlope + fAero + fFriction;
        }

        /// <summary>
        /// Watts needed to hold the speed against TargetForceCalculation; downhill the product can
        /// be negative, and it is returned as 0 unless noNegatives is false.
        /// </summary>
        public float PowerFromSpeed(float speed, bool noNegatives = true)
        {
            float fSpeedCurrent = TargetForceCalculation(speed);

            float power = fSpeedCurrent * speed;
            if (noNegatives)
            {
                return (power < 0) ? 0 : power;
            }
            return power;
        }

        private void simulationParamsChanged()
        {
            // Solved without kinetic-energy terms, so this is the steady speed for the current
            // power.
            _targetSpeed = calculateVirtualSpeedCubic(_power, false);
            // A zero target always recomputes inertia, so dropping the power still decelerates the
            // bike even when the previous target was also 0.
            if (_targetSpeed != _lastTargetSpeed || _targetSpeed == 0)
            {
                InertiaValues inertiaSolution = calculateInertia(_targetSpeed);
                _inertia = (inertiaSolution != null) ? inertiaSolution : _inertia;
                _lastTargetSpeed = _targetSpeed;
            }
        }

        /// <summary>
        /// Returns the real roots of a·x³ + b·x² + c·x + d, falling back to a quadratic or linear
        /// equation when leading coefficients are below 1e-8. The array can be empty, and a
        /// repeated root may appear only once.
        /// </summary>
        private double[] solveCubic(double a, double b, double c, double d)
        {
            var solutions = new System.Collections.Generic.List<double>();

            const double epsilon = 1e-8;
            double discriminant;

            // Degenerate case: leading coefficient is zero
            if (System.Math.Abs(a) < epsilon)
            {
                // The first shift drops the cubic term; a second shift leaves c·x + d, solved as
                // −d / c, with no root when c is also near zero.
                a = b;
                b = c;
                c = d;
                if (System.Math.Abs(a) < epsilon)
                {
                    a = b;
                    b = c;

                    if (!(System.Math.Abs(a) < epsilon))
                    {
                        solutions.Add(-b / a);
                    }
                    return solutions.ToArray();
                }

                // A negative discriminant returns no root.
                discriminant = (b * b) - (4 * a * c);

                if (System.Math.Abs(discriminant) < epsilon)
                {
                    solutions.Add(-b / (2 * a));
                }
                else if (discriminant > 0)
                {
                    solutions.Add((-b + System.Math.Sqrt(discriminant)) / (2 * a));
                    solutions.Add((-b - System.Math.Sqrt(discriminant)) / (2 * a));
                }

                return solutions.ToArray();
            }

            // Convert to depressed cubic t^3 + pt + q = 0
            double p = ((3 * a * c) - (b * b)) / (3 * a * a);
            // Substituting x = t − b / (3a) removes the square term; the loop at the end adds that
            // shift back to every root.
            double q = ((2 * b * b * b) - (9 * a * b * c) + (27 * a * a * d)) / (27 * a * a * a);

            if (System.Math.Abs(p) < epsilon)
            {
                // With p near zero the equation reduces to t³ = −q, which has one real root.
                solutions.Add(Utils.Cbrt(-q));
            }
            else if (System.Math.Abs(q) < epsilon)
            {
                // With q = 0 the roots are 0 and, when p is negative, ±√(−p).
                solutions.Add(0);
                if (p < 0)
                {
                    solutions.Add(System.Math.Sqrt(-p));
                    solutions.Add(-System.Math.Sqrt(-p));
                }
            }
            else
            {
                // Cardano
                discriminant = (q * q / 4) + (p * p * p / 27);

                if (System.Math.Abs(discriminant) < epsilon)
                {
                    // A zero discriminant gives a double root −1.5q/p, listed once, and a single
                    // root 3q/p.
                    solutions.Add(-1.5 * q / p);
                    solutions.Add(3 * q / p);
                }
                else if (discriminant > 0)
                {
                    // A positive discriminant gives one real root, u − p/(3u), with u³ = −q/2 −
                    // √D.
                    double u = Utils.Cbrt(-q / 2 - System.Math.Sqrt(discriminant));
                    solutions.Add(u - p / (3 * u));
                }
                else
                {
                    // A negative discriminant gives three real roots through the trigonometric
                    // form; kappa is 2π/3.
                    double r = 2 * System.Math.Sqrt(-p / 3);
                    double phi = System.Math.Acos(3 * q / p / r) / 3;
                    double kappa = 2.0943951023931953;

                    solutions.Add(r * System.Math.Cos(phi));
                    solutions.Add(r * System.Math.Cos(phi - kappa));
                    solutions.Add(r * System.Math.Cos(phi - 2 * kappa));
                }
            }

            for (int i = 0; i < solutions.Count; i++)
            {
                solutions[i] -= (b / (3 * a));
            }


            return solutions.ToArray();
        }

        /// <summary>
        /// Holds the acceleration in m/s², which applyInertia reads, and the seconds
        /// calculateInertia expects the change to take.
        /// </summary>
        public class InertiaValues
        {
            public float InertiaAcceleration;
            public float InertiaApplicationTime;
            public InertiaValues() { }
        }

    }
}
