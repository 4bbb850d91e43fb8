/*
 * Keeps the settings of a step sine run together with a list of step frequencies built from the
 * current sweep fields. Each constructor, and every assignment to the start or end frequency, the
 * resolution type, the scanning mode or the step increment, discards the list and rebuilds it from
 * the stored fields. The rebuild either filters one of four fixed frequency tables or, for
 * UserDefined, generates linear, per-decade or per-octave steps. The list is ordered from the
 * start frequency toward the end frequency, so it falls when the start is the higher bound. The
 * minimum cycle count and minimum duration feed a separate transition frequency instead, and other
 * code reads both results through the two internal getters.
 */
using System;
using System.Collections.Generic;

namespace PriraTo
{
    #region Stepsine settings

    /// <summary>
    /// settings for step sine playback and analysis
    /// </summary>
    public class StepSineSettings
    {
        /// <summary>
        /// Ascending table used when the resolution is R10: ten values in the first decade, 1.00 to
        /// 8.00, scaled by ten for each later decade and ending at 40000. Only entries between the
        /// start and end frequency, both inclusive, reach the step list, so 100 to 1000 yields 100,
        /// 125, 160, 200, 250, 315, 400, 500, 630, 800 and 1000. Like the other tables this is an
        /// instance field, so each settings object carries its own array.
        /// </summary>
        double[] R10 = new double[] { 1.00, 1.25, 1.60, 2.00, 2.50, 3.15, 4.00, 5.00, 6.30, 8.00, 10.00, 12.50, 16.00, 20.00, 25.00, 31.50, 40.00, 50.00, 63.00, 80.00, 100.00, 125.00, 160.00, 200.00, 250.00, 315.00, 400.00, 500.00, 630.00, 800.00, 1000.00, 1250.00, 1600.00, 2000.00, 2500.00, 3150.00, 4000.00, 5000.00, 6300.00, 8000.00, 10000.00, 12500.00, 16000.00, 20000.00, 25000.00, 31500.00, 40000.00 };

        /// <summary>
        /// Table for the R20 resolution: twenty values in the first decade, 1.00 to 9.00, each
        /// later decade ten times the one before, up to 45000. It is filtered the same way as R10,
        /// so 1000 to 2000 gives 1000, 1120, 1250, 1400, 1600, 1800 and 2000, seven steps where R10
        /// gives four.
        /// </summary>
        double[] R20 = new double[] { 1.00, 1.12, 1.25, 1.40, 1.60, 1.80, 2.00, 2.24, 2.50, 2.80, 3.15, 3.55, 4.00, 4.50, 5.00, 5.60, 6.30, 7.10, 8.00, 9.00, 10.00, 11.20, 12.50, 14.00, 16.00, 18.00, 20.00, 22.40, 25.00, 28.00, 31.50, 35.50, 40.00, 45.00, 50.00, 56.00, 63.00, 71.00, 80.00, 90.00
        , 100.00, 112.00, 125.00, 140.00, 160.00, 180.00, 200.00, 224.00, 250.00, 280.00, 315.00, 355.00, 400.00, 450.00, 500.00, 560.00, 630.00, 710.00, 800.00, 900.00, 1000.00, 1120.00, 1250.00, 1400.00, 1600.00, 1800.00, 2000.00, 2240.00, 2500.00, 2800.00, 3150.00, 3550.00, 4000.00, 4500.00, 5000.00
        , 5600.00, 6300.00, 7100.00, 8000.00, 9000.00, 10000.00, 11200.00, 12500.00, 14000.00, 16000.00, 18000.00, 20000.00, 22400.00, 25000.00, 28000.00, 31500.00, 35500.00, 40000.00, 45000.00 };

        /// <summary>
        /// Table for the R40 resolution: forty values in the first decade, 1.00 to 9.50, scaled by
        /// ten per decade and ending at 47500. A range of 20 to 25 picks 20, 21.2, 22.4, 23.6 and
        /// 25.
        /// </summary>
        double[] R40 = new double[] { 1.00, 1.06, 1.12, 1.18, 1.25, 1.32, 1.40, 1.50, 1.60, 1.70, 1.80, 1.90, 2.00, 2.12, 2.24, 2.36, 2.50, 2.65, 2.80, 3.00, 3.15, 3.35, 3.55, 3.75, 4.00, 4.25, 4.50, 4.75, 5.00, 5.30, 5.60, 6.00, 6.30, 6.70, 7.10, 7.50, 8.00, 8.50, 9.00, 9.50, 10.00, 10.60, 11.20, 11.80, 12.50, 13.20, 14.00, 15.00, 16.00, 17.00, 18.00, 19.00, 20.00, 21.20, 22.40, 23.60, 25.00, 26.50, 28.00, 30.00, 31.50, 33.50, 35.50, 37.50, 40.00, 42.50, 45.00, 47.50, 50.00, 53.00, 56.00, 60.00, 63.00, 67.00, 71.00, 75.00, 80.00, 85.00, 90.00, 95.00, 100.00, 106.00, 112.00, 118.00, 125.00, 132.00, 140.00, 150.00, 160.00, 170.00, 180.00, 190.00, 200.00, 212.00, 224.00, 236.00, 250.00, 265.00, 280.00, 300.00, 315.00, 335.00, 355.00, 375.00, 400.00, 425.00, 450.00, 475.00, 500.00, 530.00, 560.00, 600.00, 630.00, 670.00, 710.00, 750.00, 800.00, 850.00, 900.00, 950.00, 1000.00, 1060.00, 1120.00, 1180.00, 1250.00, 1320.00, 1400.00, 1500.00, 1600.00, 1700.00, 1800.00, 1900.00, 2000.00, 2120.00, 2240.00, 2360.00, 2500.00, 2650.00, 2800.00, 3000.00, 3150.00, 3350.00, 3550.00, 3750.00, 4000.00, 4250.00, 4500.00, 4750.00, 5000.00, 5300.00, 5600.00, 6000.00, 6300.00, 6700.00, 7100.00, 7500.00, 8000.00, 8500.00, 9000.00, 9500.00, 10000.00, 10600.00, 11200.00, 11800.00, 12500.00, 13200.00, 14000.00, 15000.00, 16000.00, 17000.00, 18000.00, 19000.00, 20000.00, 21200.00, 22400.00, 23600.00, 25000.00, 26500.00, 28000.00, 30000.00, 31500.00, 33500.00, 35500.00, 37500.00, 40000.00, 42500.00, 45000.00, 47500.00 };

        /// <summary>
        /// Table for the R80 resolution: eighty values in the first decade, 1.00 to 9.75, ending at
        /// 47500 like R40. No entry lies below 1.00, so a rising plan with a start under 1 simply
        /// begins at 1.00. A range of 1000 to 1100 picks 1000, 1030, 1060 and 1090.
        /// </summary>
        double[] R80 = new double[] { 1.00, 1.03, 1.06, 1.09, 1.12, 1.15, 1.18, 1.22, 1.25, 1.28, 1.32, 1.36, 1.40, 1.45, 1.50, 1.55, 1.60, 1.65, 1.70, 1.75, 1.80, 1.85, 1.90, 1.95, 2.00, 2.06, 2.12, 2.18, 2.24, 2.30, 2.36, 2.43, 2.50, 2.58, 2.65, 2.72, 2.80, 2.90, 3.00, 3.07, 3.15, 3.25, 3.35, 3.45, 3.55, 3.65, 3.75, 3.87, 4.00, 4.12, 4.25, 4.37, 4.50, 4.62, 4.75, 4.87, 5.00, 5.15, 5.30, 5.45, 5.60, 5.80, 6.00, 6.15, 6.30, 6.50, 6.70, 6.90, 7.10, 7.30, 7.50, 7.75, 8.00, 8.25, 8.50, 8.75, 9.00, 9.25, 9.50, 9.75, 10.00, 10.30, 10.60, 10.90, 11.20, 11.50, 11.80, 12.20, 12.50, 12.80, 13.20, 13.60, 14.00, 14.50, 15.00, 15.50, 16.00, 16.50, 17.00, 17.50, 18.00, 18.50, 19.00, 19.50, 20.00, 20.60, 21.20, 21.80, 22.40, 23.00, 23.60, 24.30, 25.00, 25.80, 26.50, 27.20, 28.00, 29.00, 30.00, 30.70, 31.50, 32.50, 33.50, 34.50, 35.50, 36.50, 37.50, 38.70, 40.00, 41.20, 42.50, 43.70, 45.00, 46.20, 47.50, 48.70, 50.00, 51.50, 53.00, 54.50, 56.00, 58.00, 60.00, 61.50, 63.00, 65.00, 67.00, 69.00, 71.00, 73.00, 75.00, 77.50, 80.00, 82.50, 85.00, 87.50, 90.00, 92.50, 95.00, 97.50, 100.00, 103.00, 106.00, 109.00, 112.00, 115.00, 118.00, 122.00, 125.00, 128.00, 132.00, 136.00, 140.00, 145.00, 150.00, 155.00, 160.00, 165.00, 170.00, 175.00, 180.00, 185.00, 190.00, 195.00, 200.00, 206.00, 212.00, 218.00, 224.00, 230.00, 236.00, 243.00, 250.00, 258.00, 265.00, 272.00, 280.00, 290.00, 300.00, 307.00, 315.00, 325.00, 335.00, 345.00, 355.00, 365.00, 375.00, 387.00, 400.00, 412.00, 425.00, 437.00, 450.00, 462.00, 475.00, 487.00, 500.00, 515.00, 530.00, 545.00, 560.00, 580.00, 600.00, 615.00, 630.00, 650.00, 670.00, 690.00, 710.00, 730.00, 750.00, 775.00, 800.00, 825.00, 850.00, 875.00, 900.00, 925.00, 950.00, 975.00, 1000.00, 1030.00, 1060.00, 1090.00, 1120.00, 1150.00, 1180.00, 1220.00, 1250.00, 1280.00, 1320.00, 1360.00, 1400.00, 1450.00, 1500.00, 1550.00, 1600.00, 1650.00, 1700.00, 1750.00, 1800.00, 1850.00, 1900.00, 1950.00, 2000.00, 2060.00, 2120.00, 2180.00, 2240.00, 2300.00, 2360.00, 2430.00, 2500.00, 2580.00, 2650.00, 2720.00, 2800.00, 2900.00, 3000.00, 3070.00, 3150.00, 3250.00, 3350.00, 3450.00, 3550.00, 3650.00, 3750.00, 3870.00, 4000.00, 4120.00, 4250.00, 4370.00, 4500.00, 4620.00, 4750.00, 4870.00, 5000.00, 5150.00, 5300.00, 5450.00, 5600.00, 5800.00, 6000.00, 6150.00, 6300.00, 6500.00, 6700.00, 6900.00, 7100.00, 7300.00, 7500.00, 7750.00, 8000.00, 8250.00, 8500.00, 8750.00, 9000.00, 9250.00, 9500.00, 9750.00, 10000.00, 10300.00, 10600.00, 10900.00, 11200.00, 11500.00, 11800.00, 12200.00, 12500.00, 12800.00, 13200.00, 13600.00, 14000.00, 14500.00, 15000.00, 15500.00, 16000.00, 16500.00, 17000.00, 17500.00, 18000.00, 18500.00, 19000.00, 19500.00, 20000.00, 20600.00, 21200.00, 21800.00, 22400.00, 23000.00, 23600.00, 24300.00, 25000.00, 25800.00, 26500.00, 27200.00, 28000.00, 29000.00, 30000.00, 30700.00, 31500.00, 32500.00, 33500.00, 34500.00, 35500.00, 36500.00, 37500.00, 38700.00, 40000.00, 41200.00, 42500.00, 43700.00, 45000.00, 46200.00, 47500.00 };

        /// <summary>
        /// Sweep bounds. Only their comparison chooses the direction: a start strictly below the
        /// end gives a rising list, while a start above or equal to the end takes the falling
        /// branch in every rebuild. Neither bound has to be a table entry or a whole number of
        /// steps from the other.
        /// </summary>
        private double _startfrequency, _endfrequency;
        /// <summary>
        /// Chooses between the four tables and the UserDefined generator; a value with no matching
        /// case leaves the plan empty.
        /// </summary>
        private StepSineResolutionType _resolutiontype;
        /// <summary>
        /// Minimum cycle count; together with _minduration it only feeds _transitionfreq and has no
        /// effect on the step list.
        /// </summary>
        private int _mincycles;
        private double _minduration;
        /// <summary>
        /// Derived value equal to _mincycles divided by _minduration, written by the constructors
        /// and by the MinCycles and MinDuration setters. The frequency setters never touch it, so
        /// it does not depend on the sweep range.
        /// </summary>
        private double _transitionfreq;
        /// <summary>
        /// Spacing rule for UserDefined plans; every table case ignores it.
        /// </summary>
        private ScanningModeType _stepmode;
        /// <summary>
        /// Its meaning depends on the mode: in Linear it is added per step, in Logarithmic it is
        /// the number of steps per decade, and in Octaves the number of steps per octave. The table
        /// resolutions ignore it.
        /// </summary>
        private double _stepincrement;
        /// <summary>
        /// Current plan. Every rebuild assigns a new list rather than clearing this one, so a
        /// reference obtained earlier from GetStepFrequencies keeps the old frequencies.
        /// </summary>
        private List<double> _stepfrequencies;
        /// <summary>
        /// Plain stored value; assigning it rebuilds nothing.
        /// </summary>
        public double Level { get; set; }
        /// <summary>
        /// Reading returns the stored start; assigning it rebuilds the whole step list from the
        /// current state of all sweep fields.
        /// </summary>
        public double StartFrequency
        {
            get
            {
                return _startfrequency;
            }
            set
            {
                // Stored before the rebuild so the switch below sees the new start alongside the
                // end, resolution, mode and increment already held. Assigning the start and then
                // the end therefore builds one intermediate plan against the old end before the
                // final one.
                _startfrequency = value;
                // A new list, not a Clear, which is why callers holding the previous list are
                // unaffected.
                _stepfrequencies = new List<double>();

                // The four table cases filter a fixed array, UserDefined generates points, and the
                // default leaves the fresh list empty.
                switch (_resolutiontype)
                {
                    // Each table case follows one pattern: pick the walking direction from the
                    // bounds, then copy every entry that lies inside them, inclusive at both ends.
                    case StepSineResolutionType.R10:

                        // gather 10 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // The rising walk keeps the table order. The bounds need not be
                            // entries, so a start of 30 and an end of 200 give 31.5, 40, 50, 63,
                            // 80, 100, 125, 160 and 200.
                            for (int i = 0; i < R10.Length; i++)
                                if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }
                        else
                        {
                            // Reached when the start is at or above the end: walking the table
                            // backwards yields a falling list, so 200 to 30 gives 200 down to
                            // 31.5. Equal bounds keep one entry only when that value is in the
                            // table, so 1000 to 1000 keeps 1000 while 1100 to 1100 leaves the list
                            // empty.
                            for (int i = R10.Length - 1; i >= 0; i--)
                                if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }

                        break;

                    case StepSineResolutionType.R20:

                        // gather 20 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // Same inclusive filter on the R20 table. A range that contains no
                            // entry, such as 1130 to 1240, leaves the list empty.
                            for (int i = 0; i < R20.Length; i++)
                                if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }
                        else
                        {
                            // Backward walk for a falling plan: a start of 2000 and an end of 1000
                            // give 2000, 1800, 1600, 1400, 1250, 1120 and 1000.
                            for (int i = R20.Length - 1; i >= 0; i--)
                                if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }

                        break;

                    case StepSineResolutionType.R40:

                        // gather 40 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // Rising R40 filter; above 45000 it can add 47500, which R20 lacks,
                            // but nothing beyond that.
                            for (int i = 0; i < R40.Length; i++)
                                if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }
                        else
                        {
                            // Falling R40 plan: a start of 25 and an end of 20 give 25, 23.6,
                            // 22.4, 21.2 and 20.
                            for (int i = R40.Length - 1; i >= 0; i--)
                                if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }

                        break;

                    case StepSineResolutionType.R80:

                        // gather 80 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // Rising R80 filter. The comparisons are plain double checks against
                            // the table literals, so an end of 1029.999 excludes 1030.
                            for (int i = 0; i < R80.Length; i++)
                                if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }
                        else
                        {
                            // Falling R80 plan, from the largest entry not above the start down to
                            // the smallest entry not below the end.
                            for (int i = R80.Length - 1; i >= 0; i--)
                                if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }

                        break;

                    // Generated plan; the inner switch on the scanning mode decides how the points
                    // are spaced.
                    case StepSineResolutionType.UserDefined:

                        // Starts from an empty list because the generator seeds it with one bound
                        // and then reads its last element.
                        _stepfrequencies = new List<double>();

                        // fill step frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            double newfreq;
                            // The start is stored as the first point as given, without rounding,
                            // while every generated point is rounded to three decimals.
                            _stepfrequencies.Add(_startfrequency);
                            newfreq = _startfrequency;
                            // Step counter. Each point is computed from the anchor and i, not from
                            // the previous point, so rounding in one point does not carry into the
                            // next.
                            int i = 1;
                            // A mode other than the three handled cases adds nothing further,
                            // leaving the start as the only point.
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    // This tests the unrounded previous value, so the loop always
                                    // adds one point beyond the end before it stops, and the end
                                    // is in the plan only when it falls exactly on a step. With a
                                    // start of 20, an end of 25 and an increment of 2, the loop
                                    // adds 22, 24 and 26, and 26 is removed below. The loop ends
                                    // only for a positive increment.
                                    while (newfreq <= _endfrequency)
                                    {
                                        newfreq = _startfrequency + (i * _stepincrement);
                                        i++;
                                        // Three-decimal rounding keeps fractional increments tidy:
                                        // 20 plus 3 times 0.1 is stored as 20.3.
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    // Drops the overshoot point the loop always adds last, leaving
                                    // 20, 22 and 24 in the example.
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                // In the decade and octave modes the increment counts steps per
                                // decade or per octave, so larger values give denser plans, the
                                // reverse of Linear.
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    // Ratio between neighbouring points, chosen so that
                                    // StepIncrement points span one decade. An increment of 10
                                    // gives about 1.2589, so 100 to 1000 runs 100, 125.893,
                                    // 158.489, 199.526, 251.189, 316.228, 398.107, 501.187,
                                    // 630.957, 794.328 and 1000.
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    // Unlike the linear loop, this checks the last stored, rounded
                                    // point. A step that rounds to the end, like 1000 in the
                                    // example, therefore stays, and the next one, 1258.925, is the
                                    // point removed.
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        // Computed as the start times the quotient to the power i,
                                        // which only grows when the start is above zero.
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    // Octave ratio: an increment of 3 gives the cube root of 2,
                                    // about 1.26. A range of 20 to 80 yields 20, 25.198, 31.748,
                                    // 40, 50.397, 63.496 and 80, with 100.794 added and then
                                    // removed.
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    // Same overshoot removal as in the other modes. Every point
                                    // left passed the loop test on its stored value, so none is
                                    // above the end.
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                        }
                        else
                        {
                            double newfreq;
                            // The falling plan is built bottom up: the end, which is the lower
                            // bound here, seeds the list and points climb toward the start. Steps
                            // are therefore anchored on the end, and the start appears only if a
                            // step lands on it.
                            _stepfrequencies.Add(_endfrequency);
                            newfreq = _endfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    // Same overshoot rule on the way up. A start of 10.5, an end
                                    // of 1 and an increment of 2 collect 1, 3, 5, 7, 9 and 11,
                                    // then 11 is dropped, and after the reversal the plan is 9, 7,
                                    // 5, 3, 1.
                                    while (newfreq <= _startfrequency)
                                    {
                                        newfreq = _endfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    // Decade spacing from the end upward: a start of 1000, an end
                                    // of 100 and an increment of 10 build the same eleven points
                                    // as the rising case, ending at 1000 before the reversal.
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    // Octave spacing from the end: a start of 1000, an end of 125
                                    // and an increment of 1 give 125, 250, 500 and 1000, then 2000
                                    // is added and removed.
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                            // Reverses the list in place so the plan runs from the start side down
                            // to the end, matching the order of the falling table branches.
                            _stepfrequencies.Reverse();
                        }

                        break;

                    // An unmatched resolution value keeps the empty list made at the top of the
                    // setter.
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Assigning the end rebuilds the plan with the stored start, resolution, mode and
        /// increment, exactly as assigning the start does. Moving both bounds costs two rebuilds,
        /// and only the state after the second one counts.
        /// </summary>
        public double EndFrequency
        {
            get
            {
                return _endfrequency;
            }
            set
            {
                // Setting the end frequency equal to the current start frequency gives a single
                // point plan, as in StartFrequency.
                _endfrequency = value;
                // Fresh list for the rebuild; lists returned before this assignment are left as
                // they were.
                _stepfrequencies = new List<double>();

                switch (_resolutiontype)
                {
                    case StepSineResolutionType.R10:

                        // gather 10 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // R10 stops at 40000, so raising the end above it adds no further
                            // points.
                            for (int i = 0; i < R10.Length; i++)
                                if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }
                        else
                        {
                            for (int i = R10.Length - 1; i >= 0; i--)
                                if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }

                        break;

                    case StepSineResolutionType.R20:

                        // gather 20 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // R20 stops at 45000. A start of 16000 with an end of 20000 gives
                            // 16000, 18000 and 20000.
                            for (int i = 0; i < R20.Length; i++)
                                if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }
                        else
                        {
                            for (int i = R20.Length - 1; i >= 0; i--)
                                if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }

                        break;

                    case StepSineResolutionType.R40:

                        // gather 40 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // R40 reaches 47500, so with a lower start any end from 47500 upward
                            // gives the same plan.
                            for (int i = 0; i < R40.Length; i++)
                                if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }
                        else
                        {
                            for (int i = R40.Length - 1; i >= 0; i--)
                                if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }

                        break;

                    case StepSineResolutionType.R80:

                        // gather 80 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            // R80 also reaches 47500. Its finer spacing means a start of 900 with
                            // an end of 1000 gives 900, 925, 950, 975 and 1000.
                            for (int i = 0; i < R80.Length; i++)
                                if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }
                        else
                        {
                            for (int i = R80.Length - 1; i >= 0; i--)
                                if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }

                        break;

                    case StepSineResolutionType.UserDefined:

                        _stepfrequencies = new List<double>();

                        // fill step frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            double newfreq;
                            _stepfrequencies.Add(_startfrequency);
                            newfreq = _startfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    // Fractional increments follow the same overshoot rule: a
                                    // start of 20, an end of 20.35 and an increment of 0.1 add
                                    // 20.1, 20.2, 20.3 and 20.4, then drop 20.4.
                                    while (newfreq <= _endfrequency)
                                    {
                                        newfreq = _startfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    // With an increment of 3 the ratio is 10 to the one third,
                                    // about 2.154. A range of 10 to 100 gives 10, 21.544, 46.416
                                    // and 100, while 10 to 90 stops at 46.416 because 100 becomes
                                    // the overshoot.
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    // An increment of 1 makes the ratio exactly 2: 125 to 1000
                                    // gives 125, 250, 500 and 1000.
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                        }
                        else
                        {
                            double newfreq;
                            // When the new end equals the stored start, the lone seeded point
                            // survives, because the first generated point lies above the start and
                            // is the one removed.
                            _stepfrequencies.Add(_endfrequency);
                            newfreq = _endfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _startfrequency)
                                    {
                                        newfreq = _endfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                            // Reversal of the bottom-up list; for a single point it changes
                            // nothing.
                            _stepfrequencies.Reverse();
                        }

                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Changing the resolution keeps the bounds and rebuilds. For 100 to 1000, R10 gives 11
        /// points, R20 gives 21, R40 gives 41 and R80 gives 81, while UserDefined with a linear
        /// increment of 1 gives 901.
        /// </summary>
        public StepSineResolutionType ResolutionType
        {
            get
            {
                return _resolutiontype;
            }
            set
            {
                // Stored first so the switch below dispatches on the new value.
                _resolutiontype = value;
                _stepfrequencies = new List<double>();

                switch (_resolutiontype)
                {
                    case StepSineResolutionType.R10:

                        // gather 10 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R10.Length; i++)
                                if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }
                        else
                        {
                            // A start of 1000 with an end of 100 gives the same 11 R10 entries,
                            // falling from 1000 to 100.
                            for (int i = R10.Length - 1; i >= 0; i--)
                                if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }

                        break;

                    case StepSineResolutionType.R20:

                        // gather 20 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R20.Length; i++)
                                if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }
                        else
                        {
                            for (int i = R20.Length - 1; i >= 0; i--)
                                if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }

                        break;

                    case StepSineResolutionType.R40:

                        // gather 40 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R40.Length; i++)
                                if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }
                        else
                        {
                            for (int i = R40.Length - 1; i >= 0; i--)
                                if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }

                        break;

                    case StepSineResolutionType.R80:

                        // gather 80 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R80.Length; i++)
                                if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }
                        else
                        {
                            for (int i = R80.Length - 1; i >= 0; i--)
                                if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }

                        break;

                    case StepSineResolutionType.UserDefined:

                        // Switching to UserDefined generates points from StepIncrement and
                        // StepMode, which keep whatever values they held while a table was in use.
                        _stepfrequencies = new List<double>();

                        // fill step frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            double newfreq;
                            _stepfrequencies.Add(_startfrequency);
                            newfreq = _startfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _endfrequency)
                                    {
                                        newfreq = _startfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                        }
                        else
                        {
                            double newfreq;
                            _stepfrequencies.Add(_endfrequency);
                            newfreq = _endfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _startfrequency)
                                    {
                                        newfreq = _endfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                            _stepfrequencies.Reverse();
                        }

                        break;

                    // A resolution value with no matching case leaves the plan empty.
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Minimum cycle count; assigning it recomputes the transition frequency but leaves the
        /// step list alone.
        /// </summary>
        public int MinCycles
        {
            get
            {
                return _mincycles;
            }
            set
            {
                _mincycles = value;
                // 1 / (duration / cycles) equals cycles divided by duration, so 6 cycles over
                // 0.003 give 1 / 0.0005 = 2000. The duration stored now is used, so assigning
                // cycles and duration in either order ends with the matching value. A count of 0
                // makes the inner division infinite and the result 0.
                _transitionfreq = 1 / ( _minduration / _mincycles );
            }
        }
        public double MinDuration
        {
            get
            {
                return _minduration;
            }
            set
            {
                _minduration = value;
                // Same formula. A duration of 0 with a positive count makes the inner quotient 0
                // and the result positive infinity, and 0 for both gives NaN.
                _transitionfreq = 1 / ( _minduration / _mincycles );
            }
        }
        /// <summary>
        /// Assigning the mode rebuilds the plan. Only the UserDefined case reads it, so under a
        /// table resolution the rebuild produces an equal list in a new object.
        /// </summary>
        public ScanningModeType StepMode
        {
            get
            {
                return _stepmode;
            }
            set
            {
                _stepmode = value;
                _stepfrequencies = new List<double>();

                switch (_resolutiontype)
                {
                    case StepSineResolutionType.R10:

                        // gather 10 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R10.Length; i++)
                                if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }
                        else
                        {
                            for (int i = R10.Length - 1; i >= 0; i--)
                                if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }

                        break;

                    case StepSineResolutionType.R20:

                        // gather 20 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R20.Length; i++)
                                if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }
                        else
                        {
                            for (int i = R20.Length - 1; i >= 0; i--)
                                if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }

                        break;

                    case StepSineResolutionType.R40:

                        // gather 40 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R40.Length; i++)
                                if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }
                        else
                        {
                            for (int i = R40.Length - 1; i >= 0; i--)
                                if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }

                        break;

                    case StepSineResolutionType.R80:

                        // gather 80 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R80.Length; i++)
                                if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }
                        else
                        {
                            for (int i = R80.Length - 1; i >= 0; i--)
                                if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }

                        break;

                    case StepSineResolutionType.UserDefined:

                        _stepfrequencies = new List<double>();

                        // fill step frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            double newfreq;
                            _stepfrequencies.Add(_startfrequency);
                            newfreq = _startfrequency;
                            int i = 1;
                            // With a start of 100, an end of 1000 and an increment of 10, the
                            // modes differ. Linear gives 100, 110 and so on up to 1000, 91 points.
                            // Logarithmic gives 11 points. Octaves gives 34 points, the last being
                            // 984.916.
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _endfrequency)
                                    {
                                        newfreq = _startfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                        }
                        else
                        {
                            double newfreq;
                            _stepfrequencies.Add(_endfrequency);
                            newfreq = _endfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _startfrequency)
                                    {
                                        newfreq = _endfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                            _stepfrequencies.Reverse();
                        }

                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Assigning the increment rebuilds the plan; under the table resolutions it has no effect
        /// on the result.
        /// </summary>
        public double StepIncrement
        {
            get
            {
                return _stepincrement;
            }
            set
            {
                // Stored before the rebuild. Linear needs a value above 0 for its loop to pass the
                // end.
                _stepincrement = value;
                _stepfrequencies = new List<double>();

                switch (_resolutiontype)
                {
                    case StepSineResolutionType.R10:

                        // gather 10 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R10.Length; i++)
                                if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }
                        else
                        {
                            for (int i = R10.Length - 1; i >= 0; i--)
                                if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                    _stepfrequencies.Add(R10[i]);
                        }

                        break;

                    case StepSineResolutionType.R20:

                        // gather 20 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R20.Length; i++)
                                if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }
                        else
                        {
                            for (int i = R20.Length - 1; i >= 0; i--)
                                if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                    _stepfrequencies.Add(R20[i]);
                        }

                        break;

                    case StepSineResolutionType.R40:

                        // gather 40 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R40.Length; i++)
                                if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }
                        else
                        {
                            for (int i = R40.Length - 1; i >= 0; i--)
                                if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                    _stepfrequencies.Add(R40[i]);
                        }

                        break;

                    case StepSineResolutionType.R80:

                        // gather 80 resolution frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            for (int i = 0; i < R80.Length; i++)
                                if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }
                        else
                        {
                            for (int i = R80.Length - 1; i >= 0; i--)
                                if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                    _stepfrequencies.Add(R80[i]);
                        }

                        break;

                    case StepSineResolutionType.UserDefined:

                        // The increment shapes only this case; the table cases return the same
                        // entries whatever it is.
                        _stepfrequencies = new List<double>();

                        // fill step frequencies
                        if (_startfrequency < _endfrequency)
                        {
                            double newfreq;
                            _stepfrequencies.Add(_startfrequency);
                            newfreq = _startfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    // Halving the increment roughly doubles the points: 20 to
                                    // 20000 gives 19981 points at 1 and 39961 points at 0.5.
                                    while (newfreq <= _endfrequency)
                                    {
                                        newfreq = _startfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    // Here the increment counts steps per decade. An increment of
                                    // 3 from 20 to 20000 reaches 20000 after nine steps, since
                                    // three decades of three steps land on it after rounding,
                                    // which gives ten points.
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    // Here the increment counts steps per octave. An increment of
                                    // 12 from 440 to 880 gives 13 points: 440, 466.164, 493.883
                                    // and so on up to 880.
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                    {
                                        newfreq = _startfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                        }
                        else
                        {
                            double newfreq;
                            _stepfrequencies.Add(_endfrequency);
                            newfreq = _endfrequency;
                            int i = 1;
                            switch (_stepmode)
                            {
                                case ScanningModeType.Linear:
                                    while (newfreq <= _startfrequency)
                                    {
                                        newfreq = _endfrequency + (i * _stepincrement);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    double quotient;
                                    quotient = Math.Pow(10, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                                case ScanningModeType.Octaves:
                                    quotient = Math.Pow(2, 1 / _stepincrement);
                                    while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                    {
                                        newfreq = _endfrequency * Math.Pow(quotient, i);
                                        i++;
                                        _stepfrequencies.Add(Math.Round(newfreq, 3));
                                    }
                                    _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                    break;
                            }
                            _stepfrequencies.Reverse();
                        }

                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Stored only; neither this nor TransitionPoints takes part in any rebuild.
        /// </summary>
        public int SettlingPeriods { get; set; }
        public int TransitionPoints { get; set; }

        /// <summary>
        /// This C# constructor is the one chosen for a call with no arguments, ahead of the
        /// overload whose parameters all have defaults. It builds a linear sweep from 20 Hz to
        /// 20000 Hz in 1 Hz steps, which is 19981 points. The transition frequency is computed
        /// here.
        /// </summary>
        public StepSineSettings()
        {
            Level = 0.01;
            // Backing fields are set directly instead of through the properties, which skips the
            // rebuild each setter would run. The switch below then builds the plan once from the
            // complete state.
            _startfrequency = 20;
            _endfrequency = 20000;
            _resolutiontype = StepSineResolutionType.UserDefined;
            _mincycles = 6;
            _minduration = 0.003;
            // The defaults give 6 / 0.003 = 2000 for the transition frequency.
            _transitionfreq = 1 / ( _minduration / _mincycles );
            _stepmode = ScanningModeType.Linear;
            _stepincrement = 1;
            SettlingPeriods = 5;
            TransitionPoints = 100;
            // Resolution, bounds and mode are fixed just above, so only the UserDefined case, and
            // within it the rising Linear path, can run in this constructor.
            _stepfrequencies = new List<double>();

            switch (_resolutiontype)
            {
                case StepSineResolutionType.R10:

                    // gather 10 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R10.Length; i++)
                            if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                _stepfrequencies.Add(R10[i]);
                    }
                    else
                    {
                        for (int i = R10.Length - 1; i >= 0; i--)
                            if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                _stepfrequencies.Add(R10[i]);
                    }

                    break;

                case StepSineResolutionType.R20:

                    // gather 20 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R20.Length; i++)
                            if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                _stepfrequencies.Add(R20[i]);
                    }
                    else
                    {
                        for (int i = R20.Length - 1; i >= 0; i--)
                            if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                _stepfrequencies.Add(R20[i]);
                    }

                    break;

                case StepSineResolutionType.R40:

                    // gather 40 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R40.Length; i++)
                            if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                _stepfrequencies.Add(R40[i]);
                    }
                    else
                    {
                        for (int i = R40.Length - 1; i >= 0; i--)
                            if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                _stepfrequencies.Add(R40[i]);
                    }

                    break;

                case StepSineResolutionType.R80:

                    // gather 80 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R80.Length; i++)
                            if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                _stepfrequencies.Add(R80[i]);
                    }
                    else
                    {
                        for (int i = R80.Length - 1; i >= 0; i--)
                            if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                _stepfrequencies.Add(R80[i]);
                    }

                    break;

                case StepSineResolutionType.UserDefined:

                    _stepfrequencies = new List<double>();

                    // fill step frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        double newfreq;
                        _stepfrequencies.Add(_startfrequency);
                        newfreq = _startfrequency;
                        int i = 1;
                        switch (_stepmode)
                        {
                            case ScanningModeType.Linear:
                                // With the defaults this loop adds 21 up to 20001, and the line
                                // after it removes 20001.
                                while (newfreq <= _endfrequency)
                                {
                                    newfreq = _startfrequency + (i * _stepincrement);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Logarithmic:
                                double quotient;
                                quotient = Math.Pow(10, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                {
                                    newfreq = _startfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Octaves:
                                quotient = Math.Pow(2, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                {
                                    newfreq = _startfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                        }
                    }
                    else
                    {
                        double newfreq;
                        _stepfrequencies.Add(_endfrequency);
                        newfreq = _endfrequency;
                        int i = 1;
                        switch (_stepmode)
                        {
                            case ScanningModeType.Linear:
                                while (newfreq <= _startfrequency)
                                {
                                    newfreq = _endfrequency + (i * _stepincrement);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Logarithmic:
                                double quotient;
                                quotient = Math.Pow(10, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                {
                                    newfreq = _endfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Octaves:
                                quotient = Math.Pow(2, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                {
                                    newfreq = _endfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                        }
                        _stepfrequencies.Reverse();
                    }

                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// This overload always uses the UserDefined resolution, 6 minimum cycles and a minimum
        /// duration of 0.003 s. Only the parameters listed can be set through it, and the
        /// transition frequency is computed from those defaults.
        /// </summary>
        public StepSineSettings(double level = 0.01, double startfrequency = 20, double endfrequency = 20000, ScanningModeType stepmode = ScanningModeType.Linear, double stepincrement = 1, int settlingperiods = 5,  int transitionpoints = 100)
        {
            Level = level;
            _startfrequency = startfrequency;
            _endfrequency = endfrequency;
            // The resolution is fixed here, so the four table cases of the switch below cannot be
            // reached from this constructor. A table plan needs ResolutionType to be assigned
            // afterwards, which rebuilds the list.
            _resolutiontype = StepSineResolutionType.UserDefined;
            _mincycles = 6;
            _minduration = 0.003;
            // Computed from the fixed 6 and 0.003, giving 2000 whatever arguments are passed.
            _transitionfreq = 1 / ( _minduration / _mincycles );
            _stepmode = stepmode;
            _stepincrement = stepincrement;
            SettlingPeriods = settlingperiods;
            TransitionPoints = transitionpoints;
            // Start, end, mode and increment come from the arguments, so unlike the parameterless
            // constructor, both directions and all three modes can run here.
            _stepfrequencies = new List<double>();

            switch (_resolutiontype)
            {
                case StepSineResolutionType.R10:

                    // gather 10 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R10.Length; i++)
                            if (R10[i] >= _startfrequency && R10[i] <= _endfrequency)
                                _stepfrequencies.Add(R10[i]);
                    }
                    else
                    {
                        for (int i = R10.Length - 1; i >= 0; i--)
                            if (R10[i] <= _startfrequency && R10[i] >= _endfrequency)
                                _stepfrequencies.Add(R10[i]);
                    }

                    break;

                case StepSineResolutionType.R20:

                    // gather 20 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R20.Length; i++)
                            if (R20[i] >= _startfrequency && R20[i] <= _endfrequency)
                                _stepfrequencies.Add(R20[i]);
                    }
                    else
                    {
                        for (int i = R20.Length - 1; i >= 0; i--)
                            if (R20[i] <= _startfrequency && R20[i] >= _endfrequency)
                                _stepfrequencies.Add(R20[i]);
                    }

                    break;

                case StepSineResolutionType.R40:

                    // gather 40 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R40.Length; i++)
                            if (R40[i] >= _startfrequency && R40[i] <= _endfrequency)
                                _stepfrequencies.Add(R40[i]);
                    }
                    else
                    {
                        for (int i = R40.Length - 1; i >= 0; i--)
                            if (R40[i] <= _startfrequency && R40[i] >= _endfrequency)
                                _stepfrequencies.Add(R40[i]);
                    }

                    break;

                case StepSineResolutionType.R80:

                    // gather 80 resolution frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        for (int i = 0; i < R80.Length; i++)
                            if (R80[i] >= _startfrequency && R80[i] <= _endfrequency)
                                _stepfrequencies.Add(R80[i]);
                    }
                    else
                    {
                        for (int i = R80.Length - 1; i >= 0; i--)
                            if (R80[i] <= _startfrequency && R80[i] >= _endfrequency)
                                _stepfrequencies.Add(R80[i]);
                    }

                    break;

                case StepSineResolutionType.UserDefined:

                    _stepfrequencies = new List<double>();

                    // fill step frequencies
                    if (_startfrequency < _endfrequency)
                    {
                        double newfreq;
                        _stepfrequencies.Add(_startfrequency);
                        newfreq = _startfrequency;
                        int i = 1;
                        switch (_stepmode)
                        {
                            case ScanningModeType.Linear:
                                while (newfreq <= _endfrequency)
                                {
                                    newfreq = _startfrequency + (i * _stepincrement);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Logarithmic:
                                double quotient;
                                quotient = Math.Pow(10, 1 / _stepincrement);
                                // Arguments of 0.01, 100, 1000, Logarithmic and 10 lead here and
                                // produce the eleven-point decade plan from 100 to 1000.
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                {
                                    newfreq = _startfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Octaves:
                                quotient = Math.Pow(2, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _endfrequency)
                                {
                                    newfreq = _startfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                        }
                    }
                    else
                    {
                        double newfreq;
                        _stepfrequencies.Add(_endfrequency);
                        newfreq = _endfrequency;
                        int i = 1;
                        switch (_stepmode)
                        {
                            case ScanningModeType.Linear:
                                // Falling linear example with a start of 25, an end of 20 and an
                                // increment of 2: 20, 22, 24 and 26 are generated, 26 is removed,
                                // and the reversed plan 24, 22, 20 begins below the requested
                                // start.
                                while (newfreq <= _startfrequency)
                                {
                                    newfreq = _endfrequency + (i * _stepincrement);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Logarithmic:
                                double quotient;
                                quotient = Math.Pow(10, 1 / _stepincrement);
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                {
                                    newfreq = _endfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                            case ScanningModeType.Octaves:
                                quotient = Math.Pow(2, 1 / _stepincrement);
                                // Octaves with a start of 1000, an end of 100 and an increment of
                                // 2 build 100, 141.421, 200, 282.843, 400, 565.685 and 800. Then
                                // 1131.371 is removed and the list is reversed to begin at 800.
                                while (_stepfrequencies[_stepfrequencies.Count - 1] <= _startfrequency)
                                {
                                    newfreq = _endfrequency * Math.Pow(quotient, i);
                                    i++;
                                    _stepfrequencies.Add(Math.Round(newfreq, 3));
                                }
                                _stepfrequencies.RemoveAt(_stepfrequencies.Count - 1);
                                break;
                        }
                        _stepfrequencies.Reverse();
                    }

                    break;

                default:
                    break;
            }
        }

        // internal functions to get some other information about the settings
        internal List<double> GetStepFrequencies()
        {
            // Hands out the list object itself, not a copy, so edits made through it change this
            // object's plan until the next rebuild replaces the list. It is empty when no
            // resolution case matched or when a table range holds no entry.
            return _stepfrequencies;
        }
        /// <summary>
        /// This returns the value last computed by the MinCycles or MinDuration setter or by a
        /// constructor, which all use the same formula.
        /// </summary>
        internal double GetTransitionFrequency()
        {
            return _transitionfreq;
        }
    }

    #endregion

}
