/*
 * Selects the cross channels for streaming and step-sine tests, maps each one to its response
 * autospectrum column, computes their frequency response functions in parallel, and runs the main
 * loop that waits for engine signals and dispatches processing by measuring status and test
 * signal. The static fields crossChannels, respFrf, autoSpectrum, crossSpectrum and the channel
 * lists are shared between these methods and eA. Main calls eA.processWaveformStreaminData before
 * processWaveformStreamingTestData, and eA.processData and eA.processStepSineData before
 * processStepSineTestData, so the spectra these helpers read have already been produced.
 */
using MathNet.Numerics.LinearAlgebra;
using SignalProcessing.Library;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace PriraTo
{
    partial class Program
    {
        /// <summary>
        /// Chooses cross channels for the Random, RandomPeaks or Swell generators, sets each one's
        /// RespId, computes H2 FRFs into respFrf, then hands them to eA for residual calculation.
        /// </summary>
        private static void processWaveformStreamingTestData()
        {
            // The generator test does not depend on x, so it admits every cross channel or none; a
            // channel then also needs its response or reference input active with AnalysisUsage 1
            // or 2 and present in masterInChannels.
            crossChannels = masterCrossChannels.Where(x => (activeOutChannels.Exists(y => y.IsActive && y.SignalType == GeneratorSignalType.Random) || activeOutChannels.Exists(y => y.IsActive && (y.SignalType == GeneratorSignalType.RandomPeaks || y.SignalType == GeneratorSignalType.Swell)))
                    && (activeChannels.Exists(y => y.ChannelName == x.RespChannelName && (y.AnalysisUsage == 1 || y.AnalysisUsage == 2) && masterInChannels.Exists(z => z.Name == y.ChannelName))
                    || activeChannels.Exists(y => y.ChannelName == x.RefChannelName && (y.AnalysisUsage == 1 || y.AnalysisUsage == 2) && masterInChannels.Exists(z => z.Name == y.ChannelName)))).ToList();

            if (crossChannels.Count() > 0)
            {
                // Calculate FRF
                foreach (CrossChannel crossChan in crossChannels)
                {
                    // The inner Find returns the active channel named RespChannelName, so this is
                    // the position of the response channel in masterInChannels, which indexes the
                    // master autospectrum columns.
                    int autoSpecStartIndexResp = masterInChannels.FindIndex(x => x.Name == activeChannels.Find(y => y.ChannelName == crossChan.RespChannelName).ChannelName);

                    // RespId is the first autoSpectrum column whose Exp value equals that of the
                    // matching master column; if none matches, FirstOrDefault yields null and
                    // reading ind throws a NullReferenceException.
                    crossChan.RespId = autoSpectrum.ColumnEnumerator().Select((x, i) => new { ind = i, col = x.Item2 }).Where(x => Exp(x.col) == Exp(masterAutoSpectrum.Column(autoSpecStartIndexResp))).FirstOrDefault().ind;
                }

                // One column per cross channel, with one row per frequency bin of the
                // autospectrum.
                respFrf = Matrix<Complex>.Build.Dense(autoSpectrum.RowCount, crossChannels.Count);
                Tuple<int, int>[] ranges = Tools.Partitions(0, crossChannels.Count);
                Parallel.ForEach(ranges, (range, loopState) =>
                {
                    // Each range is walked as start inclusive, end exclusive; column i of respFrf
                    // pairs crossChannels[i] with crossSpectrum column i, so crossSpectrum columns
                    // must follow the same order as crossChannels.
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        /// H2
                        respFrf.SetColumn(i, FRF.Calculate_H2(autoSpectrum.Column(crossChannels.ElementAt(i).RespId), crossSpectrum.Column(i)));
                    }
                });

                // Receives the H2 matrix, the autospectra and the detected peak indices, with the
                // cross-channel count as the column count.
                eA.FrequencyResponseResiduals(respFrf, autoSpectrum, peakIndices.ToArray(), crossChannels.Count);
            }
        }

        /// <summary>
        /// Rebuilds the monitored and delay channel lists, collects per-interface delays, and when
        /// a step generator is active computes H1 FRFs into respFrf.
        /// </summary>
        private static void processStepSineTestData()
        {
            // Keeps monitored channels (MonitorUsage not 0) whose name appears in any master or
            // delay input or output list.
            masterActiveChannels = activeChannels.Where(x => x.MonitorUsage != 0 &&
                            (
                                masterInChannels.Exists(y => y.Name == x.ChannelName) || masterOutChannels.Exists(y => y.Name == x.ChannelName)
                                ||
                                delayInChannels.Exists(y => y.Name == x.ChannelName) || delayOutChannels.Exists(y => y.Name == x.ChannelName)
                            )
                ).ToList();

            // Order the channels
            activeChannels = activeChannels.OrderBy(x => x.InterfaceIndex).ThenBy(x => x.DeviceChannelIndex).ToList();
            // Both lists are sorted by interface, then device channel, so the delay lists built
            // below from activeChannels come out in that same order.
            masterActiveChannels = masterActiveChannels.OrderBy(x => x.InterfaceIndex).ThenBy(x => x.DeviceChannelIndex).ToList();

            // Same filter as interfaceDelays below, so delayActiveChannels[n] and
            // interfaceDelays[n] describe the same channel.
            delayActiveChannels = activeChannels.Where(x => x.MonitorUsage != 0 &&
                                (
                                    delayInChannels.Exists(y => y.Name == x.ChannelName) || delayOutChannels.Exists(y => y.Name == x.ChannelName)
                                )
                    ).ToList();

            eA.interfaceDelays = activeChannels.Where(x => x.MonitorUsage != 0 &&
                                    (
                                        delayInChannels.Exists(y => y.Name == x.ChannelName) || delayOutChannels.Exists(y => y.Name == x.ChannelName)
                                    )
                        ).Select(x => x.MeasuredDelay).ToArray();

            // As in the streaming case, the Step generator test admits all cross channels or none;
            // the rest selects by the response or reference input.
            crossChannels = masterCrossChannels.Where(x => activeOutChannels.Exists(y => y.IsActive && y.SignalType == GeneratorSignalType.Step)
                    && (activeChannels.Exists(y => y.ChannelName == x.RespChannelName && (y.AnalysisUsage == 1 || y.AnalysisUsage == 2) && masterInChannels.Exists(z => z.Name == y.ChannelName))
                    || activeChannels.Exists(y => y.ChannelName == x.RefChannelName && (y.AnalysisUsage == 1 || y.AnalysisUsage == 2) && masterInChannels.Exists(z => z.Name == y.ChannelName)))).ToList();

            // Runs only if no active channel has TestType 2, or the first such channel is the
            // first active output; in the second case activeOutChannels must be non-empty or the
            // index throws.
            if (crossChannels.Count() > 0 && (activeChannels.FindIndex(x => x.TestType == 2) == -1 || activeChannels.Find(x => x.TestType == 2).ChannelName == activeOutChannels[0].Name))
            {
                // Cleared before the FRF step sine each call.
                eA.forceAverage = false;

                // Calculate FRF
                foreach (CrossChannel crossChan in crossChannels)
                {
                    int autoSpecStartIndexResp = masterInChannels.FindIndex(x => x.Name == activeChannels.Find(y => y.ChannelName == crossChan.RespChannelName).ChannelName);

                    crossChan.RespId = autoSpectrum.ColumnEnumerator().Select((x, i) => new { ind = i, col = x.Item2 }).Where(x => Exp(x.col) == Exp(masterAutoSpectrum.Column(autoSpecStartIndexResp))).FirstOrDefault().ind;
                }

                // Same layout and column pairing as the streaming case, but using the H1
                // estimator.
                respFrf = Matrix<Complex>.Build.Dense(autoSpectrum.RowCount, crossChannels.Count);
                Tuple<int, int>[] ranges = Tools.Partitions(0, crossChannels.Count);
                Parallel.ForEach(ranges, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // Calculate FRF H1
                        respFrf.SetColumn(i, FRF.Calculate_H1(autoSpectrum.Column(crossChannels.ElementAt(i).RespId), crossSpectrum.Column(i)));
                    }
                });
            }
        }

        /// <summary>
        /// Starts the engine, then loops forever handling one engine signal per pass until the Quit
        /// status returns.
        /// </summary>
        static void Main(string[] args)
        {
            // Start the engine
            eA.Start();

            do
            {
                // Signals the engine thread before blocking, so the wait below follows each
                // request.
                Tools.SignalThread(eA);

                // Blocks until the engine reports new data; every later step in this pass reacts
                // to that one signal.
                eA.memory.NewData.WaitOne();

                // While SwitchPower is set the user is told to close the other programs, and
                // continue skips all processing for this signal and waits again.
                if (eA.memory.SwitchPower)
                {
                    eA.memory.developer.ControlMessageOrPopup(@"PDM does not allow hardware to be used by eA. Please close PDM and ePF and retry", true, true);
                    continue;
                }

                eA.ConfigureRoomEQData();

                // When the time since the last session test exceeds the configured interval and
                // the generator is not globally enabled, a session click is played at the
                // configured level, the timer is zeroed and AverageDone cleared.
                if (eA.memory.TimeSinceLastSessionTest > eA.memory.TimeBetweenSessionTest && GeneratorInstrument.GlobalEnable == false)
                {
                    // Set playback signal level
                    activeOutChannels.FindAll(y => y.IsActiveSetting).ForEach(x => { x.RequestedSignalLevel_dB = Context.Default.RoomEqualisationSettingsSection.LevelsForSessionClick_dB; });

                    Tools.StateChangeAndPopUpWindow("Playing Session Click", s =>
                    {
                        eA.GeneratorInstrument.GlobalStart(true);
                    });

                    eA.memory.AverageDone = false;
                    eA.memory.TimeSinceLastSessionTest = 0;
                }

                // Dispatches on the status the engine set; processing states reset it to
                // Standing_By so the next signal does not repeat the work.
                switch (eA.measuringStatus)
                {
                    case MeasuringStatus.Stop_and_Process_Data:
                        Console.WriteLine("Process: stop audio.");

                        // Status is set before StopMeasuring so the stop is handled once.
                        eA.measuringStatus = MeasuringStatus.Standing_By;
                        eA.StopMeasuring(true);

                        break;

                    case MeasuringStatus.Process_Data:
                        Console.WriteLine("Process data received.");

                        // Reset first so that a later signal during processing finds Standing_By.
                        eA.measuringStatus = MeasuringStatus.Standing_By;

                        // Restore the peak input values before measuring
                        eA.EnableSeverityMonitoringInputs(true);

                        // Reload the levels input by the users in case they have changed them
                        eA.inputID = Tools.FindLevelsInputID(activeInChannels);
                        // Levels are reread from the channel lists here because users may have
                        // changed them since the last run.
                        eA.outputID = Tools.FindLevelsOutputID(activeOutChannels);

                        // Data processing: filter, FRF, statistics, and drive the GUI
                        Console.WriteLine("Processing started.");

                        switch (eA.memory.TestSignal)
                        {
                            case TestSignals.SineSweep:
                                // Processing needs samples in the first acquisition; otherwise
                                // only an error line is printed.
                                if (acquisition[0].DataCollected.Length > 0)
                                {
                                    eA.processData();

                                    // Ensures DiagonalFrf is never null afterwards, using a 1-by-1
                                    // zero matrix when processing left it unset.
                                    if (eA.memory.DiagonalFrf == null)
                                        eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                    Console.WriteLine("Processing ended.");
                                    Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                    eA.updateVariableMatrices(eA.memory.RespStart, eA.memory.RefStart);
                                    eA.memory.developer.ParentSignaling.UpdateForm(true);
                                }
                                else
                                {
                                    Console.WriteLine("ERROR: NO ACQUISTION DATA FOUND");
                                }

                                break;

                            case TestSignals.Streaming_Stage_1:
                            case TestSignals.Streaming_Stage_2:
                                // Delay configuration takes the same path as the sine sweep;
                                // otherwise the streaming path runs.
                                if (eA.memory.IsDelayConfiguration)
                                {
                                    if (acquisition[0].DataCollected.Length > 0)
                                    {
                                        eA.processData();

                                        if (eA.memory.DiagonalFrf == null)
                                            eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                        Console.WriteLine("Processing ended.");
                                        Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                        eA.updateVariableMatrices(eA.memory.RespStart, eA.memory.RefStart);
                                        eA.memory.developer.ParentSignaling.UpdateForm(true);
                                    }
                                    else
                                    {
                                        Console.WriteLine("ERROR: NO ACQUISTION DATA FOUND");
                                    }
                                }
                                else
                                {
                                    // Streaming data is processed by eA first, then the local FRF
                                    // step reads its spectra.
                                    eA.processWaveformStreaminData();

                                    if (eA.memory.DiagonalFrf == null)
                                        eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                    processWaveformStreamingTestData();

                                    Console.WriteLine("Processing ended.");
                                    Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                    // A fresh FrfWaveformTest object is passed to the form on each
                                    // streaming run.
                                    FrfWaveformTest frf = new FrfWaveformTest();

                                    eA.memory.developer.ParentSignaling.UpdateFromStreamingData(frf);
                                }

                                break;

                            case TestSignals.No_Delay_Step_Sine_Averaging:
                            case TestSignals.No_Delay_Step_Sine_Peak_Detection:
                                // When measurement tests are disabled nothing is processed, and
                                // the status already reset leaves the loop idle.
                                if (Context.Default.StepSineSettingsSection.MeasurementTestEnabled)
                                {
                                    // Process data
                                    eA.processData();

                                    // Process data for step-sine
                                    eA.processStepSineData();
                                    processStepSineTestData();

                                    if (eA.memory.DiagonalFrf == null)
                                        eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                    Console.WriteLine("Processing ended.");
                                    Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                    eA.memory.developer.ParentSignaling.UpdateData(true, true);
                                }

                                break;

                            // Delay identification runs the same step-sine chain without the
                            // MeasurementTestEnabled check.
                            case TestSignals.Delay_identification_Step_Sine_Averaging:
                            case TestSignals.Delay_identification_Step_Sine_Peak_Detection:
                                // Process data
                                eA.processData();

                                // Process data for step-sine
                                eA.processStepSineData();
                                processStepSineTestData();

                                if (eA.memory.DiagonalFrf == null)
                                    eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                Console.WriteLine("Processing ended.");
                                Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                eA.memory.developer.ParentSignaling.UpdateData(true, true);

                                break;

                            case TestSignals.Pulse_Train:
                                eA.processPulseTrainData();

                                if (eA.memory.DiagonalFrf == null)
                                    eA.memory.DiagonalFrf = Matrix<Complex>.Build.Dense(1, 1);

                                Console.WriteLine("Processing ended.");
                                Console.WriteLine("Analysis time (s):" + eA.memory.AnalysisTime);

                                // Pulse train refreshes the form with false, unlike the sweep
                                // paths that pass true.
                                eA.memory.developer.ParentSignaling.UpdateForm(false);
                                break;

                            // Continuous signals need no processing on this path.
                            case TestSignals.Continuous:
                                break;
                        }

                        break;

                    case MeasuringStatus.Standing_By:
                        break;

                    case MeasuringStatus.Peaks_Detection:

                        break;

                    // While measuring, each signal runs step-sine detection; the status is not
                    // changed here, so this repeats on every signal.
                    case MeasuringStatus.Measuring:

                        eA.processStepSineDetect();

                        break;

                    // The only exit from Main: notifications are disabled, then the method
                    // returns.
                    case MeasuringStatus.Quit:
                        eA.DisableNotificationEvent();
                        return;

                    // An unrecognised status falls back to Standing_By.
                    default:
                        eA.measuringStatus = MeasuringStatus.Standing_By;
                        break;
                }
            } while (true);
        }
    }
}
