/*
 * Turns a multi-channel time recording into averaged frequency-domain results in one pass over its
 * blocks. The constructor checks the settings, builds the time and frequency axes, and allocates
 * only the result buffers that the enabled calculations need. For each block, OfflineProcessing
 * extracts the reference and response samples, windows and transforms them, forms that block's
 * auto and cross spectra, and folds them into the shared result properties with the chosen
 * averaging rule. Coherence and FRF are recomputed from the running averages after every block.
 * ResultsUpdated fires once per block, so a listener can read the properties as they stand at that
 * moment.
 */
using System;
using System.Numerics;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Integration;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using MathNet.Numerics.LinearAlgebra.Double;

namespace SignalProcessing.Library
{
	/// <summary>
	/// Holds one configuration and a set of result properties that every block updates. In the
	/// result matrices, rows are frequency bins and columns are response channels, with the
	/// reference column removed whenever a reference is set.
	/// </summary>
	internal class SIMODFTProcessing
	{
		/// <summary>
		/// Configuration kept from the constructor and read again on every block of
		/// OfflineProcessing.
		/// </summary>
		private DFTSettings _settings;
		/// <summary>
		/// Total channel count, including the reference; the response matrices in the reference
		/// branches use one column fewer.
		/// </summary>
		private int _nbChannels;

		public DFTSettings Settings
		{
			get { return _settings; }
		}

		public int NbChannels
		{
			get { return _nbChannels; }
		}

		/// <summary>
		/// Sample times of one block, running from 0 to (BlockSize - 1) / SamplingFrequency.
		/// </summary>
		public Vector<double> TimeAxis { get; set; }
		public Vector<double> FrequencyAxis { get; set; }
		/// <summary>
		/// Raw samples of the block processed most recently, BlockSize rows by NbChannels columns,
		/// reference included. It is reassigned on every block, so a ResultsUpdated handler sees
		/// the samples behind the results it is reading.
		/// </summary>
		public Matrix<double> TimeBlock { get; set; }

		/// <summary>
		/// ReferenceAutoSpectrum through Coherence hold the running results. Each is reassigned
		/// with a new matrix on every block, except Frf under the H2 estimator, whose columns are
		/// written into the existing matrix.
		/// </summary>
		public Vector<double> ReferenceAutoSpectrum { get; set; }
		public Matrix<double> ResponseAutoSpectrum { get; set; }
		public Matrix<Complex> ResponseCrossSpectrum { get; set; }
		public Matrix<Complex> ReferenceCrossSpectrum { get; set; }
		public Matrix<Complex> Frf { get; set; }
		public Matrix<double> Coherence { get; set; }

		public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);
		/// <summary>
		/// Raised synchronously on the thread running OfflineProcessing, after every block, once
		/// that block's averages, coherence and FRF are in the properties.
		/// </summary>
		public event ResultsUpdatedEventHandler ResultsUpdated;
		/// <summary>
		/// Every caller in this class passes 0.0 for currentTimeStart.
		/// </summary>
		protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
		{
			ResultsUpdated?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
		}

		/// <summary>
		/// Builds both axes and allocates result buffers of (BlockSize / 2 + 1) bins by NbChannels
		/// - 1 responses (NbChannels when there is no reference); for example, BlockSize 1024 with
		/// 4 channels and a reference gives 513 by 3.
		/// </summary>
		public SIMODFTProcessing(DFTSettings Settings, int NbChannels)
		{
			// The reference index counts from 1, so any value below 1 means there is no reference.
			// That is accepted only when nothing needs a reference. Both checks run before any
			// field is set, so a rejected call builds nothing.
			if (Settings.UniqueReferenceSignalIndex < 1 && (Settings.CalcCrossSpectrum || Settings.CalcFRF || Settings.CalcCoherence))
			{
				throw new System.ArgumentException("For cross-spectrum, FRF and coherence calculation, a reference channel must be selected (index starts at 1 for first channel).", "Settings.UniqueReferenceSignalIndex");
			}
			if(NbChannels < 1)
			{
				throw new System.ArgumentException("At least one channel must be defined.", nameof(NbChannels));
			}

			_settings = Settings;
			_nbChannels = NbChannels;

			// TimeBlock is allocated here only so that it is non-null before the first block;
			// OfflineProcessing replaces it.
			TimeAxis = Vector<double>.Build.Dense(_settings.BlockSize);
			TimeBlock = Matrix<double>.Build.Dense(_settings.BlockSize, _nbChannels);
			for (int timeStep = 0; timeStep < _settings.BlockSize; timeStep++)
			{
				// The double cast avoids integer division; with SamplingFrequency 2048, timeStep 3
				// gives 3 / 2048 ≈ 0.00146 s.
				TimeAxis[timeStep] = timeStep / (double)_settings.SamplingFrequency;
			}

			// One-sided spectrum covering bins 0 through BlockSize / 2 inclusive. With BlockSize
			// 1024 and SamplingFrequency 2048, that is 513 bins spaced 2 Hz apart, from 0 to 1024
			// Hz. Integer division means an odd BlockSize such as 1025 also gives 513 bins.
			FrequencyAxis = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
			for (int freqStep = 0; freqStep < (_settings.BlockSize / 2 + 1); freqStep++)
			{
				FrequencyAxis[freqStep] = (double)_settings.SamplingFrequency * freqStep / _settings.BlockSize;
			}

			// Coherence needs the reference auto spectrum, the response auto spectra and the
			// response cross spectrum, so all three are allocated here. The null checks in the
			// later blocks reuse whichever buffer already exists, so each buffer is allocated at
			// most once, whatever combination of flags is set.
			if (_settings.CalcCoherence)
			{
				ReferenceAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
				ResponseAutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
				ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
				Coherence = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
			}
			if (_settings.CalcFRF)
			{
				if(ReferenceAutoSpectrum == null) ReferenceAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
				if(ResponseCrossSpectrum == null) ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
				// The conjugate cross spectrum is kept only for the H2 estimator; under any other
				// estimator it stays null.
				if (_settings.FRFEstimator == FRFEstimatorTypes.H2) ReferenceCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
				if (_settings.FRFEstimator == FRFEstimatorTypes.H2 && ResponseAutoSpectrum == null) ResponseAutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
				Frf = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
			}
			// Auto spectra alone need no reference, which is why this flag is absent from the
			// constructor's reference check.
			if (_settings.CalcAutoSpectrum)
			{
				if(ReferenceAutoSpectrum == null) ReferenceAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
				if(ResponseAutoSpectrum == null) ResponseAutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.UniqueReferenceSignalIndex >= 1 ? _nbChannels - 1 : _nbChannels);
			}
			if (_settings.CalcCrossSpectrum)
			{
				if(ResponseCrossSpectrum == null) ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels - 1);
			}
		}
        //done with Init process

        //main Processing process
		public void OfflineProcessing(Matrix<double> TimeData)
		{
			// Each averaging type has two branches. With a reference (index at least 1), it
			// computes spectra, FRF and coherence. Without one, it averages only the response auto
			// spectra, over all NbChannels columns. The three types share the per-block steps and
			// differ only in the averaging call.
			switch (_settings.AveragingType)
			{
				case AveragingTypes.Linear:
					if(this._settings.UniqueReferenceSignalIndex >= 1)
					{
                        //Reference signal exists
						int avgStep = 1;
						// Processes exactly Averages blocks, numbered from 1. With Averages below
						// 1, nothing is computed and ResultsUpdated never fires. TimeData must
						// hold at least offset + BlockSize rows for the last block, or the
						// sub-vector and sub-matrix calls fail.
						while (avgStep <= _settings.Averages)
						{
							// Start row of block avgStep, derived from BlockSize and Overlap by
							// Overlaping.Calculate_Offset.
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);
								
							Vector<double> reference = Vector<double>.Build.Dense(_settings.BlockSize);
							// Copies BlockSize samples of the reference column, starting at row
							// offset, into reference from index 0. The -1 turns the setting, which
							// counts from 1, into a column index.
							TimeData.Column(this._settings.UniqueReferenceSignalIndex-1).CopySubVectorTo(reference, offset, 0, _settings.BlockSize);

							// Removing the reference column first shifts the later channels left.
							// With 4 channels and reference index 2, response columns 0, 1 and 2
							// hold channels 1, 3 and 4 (counting from 1). That column order
							// carries through every result matrix.
							Matrix<double> responses = TimeData.RemoveColumn(this._settings.UniqueReferenceSignalIndex - 1).SubMatrix(offset, _settings.BlockSize, 0, _nbChannels - 1);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							Vector<double> referenceWindowed;
							// Any weighting type not listed falls back to Uniform, for the
							// reference here and for the responses below.
							switch (_settings.ReferenceWeightingType)
							{
								case WeightingTypes.Uniform:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
								case WeightingTypes.Hanning:
									referenceWindowed = Time_Windowing.Hanning(reference);
									break;
								case WeightingTypes.KaiserBessel:
									referenceWindowed = Time_Windowing.KaiserBessel(reference);
									break;
								case WeightingTypes.Flattop:
									referenceWindowed = Time_Windowing.Flattop(reference);
									break;
								default:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
							}

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}

							//Frequency transform
							Vector<Complex> referenceFrf = DFT_Transform.Calculate(referenceWindowed);
							// The per-block transforms and spectra below are computed on every
							// block, whatever the Calc flags; only the accumulation into the
							// properties depends on them. referencesCrossSpectrum is derived from
							// responsesCrossSpectrum by CrossSpectrum.Conjugate.
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Vector<double> referenceAutoSpectrum = AutoSpectrum.Calculate(referenceFrf);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);
							Matrix<Complex> responsesCrossSpectrum = CrossSpectrum.Calculate(referenceFrf, responsesFrf);
							Matrix<Complex> referencesCrossSpectrum = CrossSpectrum.Conjugate(responsesCrossSpectrum);

							//FRF calculation
							if (_settings.CalcCoherence)
							{
								// Each running average must take in a block exactly once. This
								// branch updates all three averages that coherence needs. The FRF,
								// auto and cross branches below therefore skip any average already
								// updated here, through their !CalcCoherence and !CalcFRF guards;
								// dropping a guard would fold the same block in twice.
								ReferenceAutoSpectrum = Averaging.Linear(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								ResponseAutoSpectrum = Averaging.Linear(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
								ResponseCrossSpectrum = Averaging.Linear(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);

								// Coherence is recomputed after every block from the running
								// averages, not from the single block.
								Coherence = FRF.Calculate_Coherence(ResponseCrossSpectrum, ReferenceAutoSpectrum, ResponseAutoSpectrum);
							}
							if (_settings.CalcFRF)
							{
								// These run only when the coherence branch above has not already
								// updated the same averages for this block.
								if (!_settings.CalcCoherence) ReferenceAutoSpectrum = Averaging.Linear(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseCrossSpectrum = Averaging.Linear(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);

								// Any estimator other than H2 falls back to H1.
								switch (_settings.FRFEstimator)
								{
									case FRFEstimatorTypes.H1:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
									case FRFEstimatorTypes.H2:
										// Only this path accumulates ReferenceCrossSpectrum, so
										// under H1 it is never updated.
										ReferenceCrossSpectrum = Averaging.Linear(avgStep, ReferenceCrossSpectrum, referencesCrossSpectrum);
										if (!_settings.CalcCoherence && !_settings.CalcAutoSpectrum) ResponseAutoSpectrum = Averaging.Linear(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
										// Splits response columns 0 through NbChannels - 2 into
										// ranges whose Item2 is exclusive. Each worker writes only
										// the Frf columns in its own range, so the concurrent
										// writes never touch the same column.
										OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, _nbChannels - 1);
										Parallel.ForEach(rangePartitioner, (range, loopState) =>
										{
											for (int Step = range.Item1; Step < range.Item2; Step++)
											{
												// Column Step of each input pairs with column Step
												// of Frf, one response channel per column.
												Frf.SetColumn(Step, FRF.Calculate_H2(ResponseAutoSpectrum.Column(Step), ReferenceCrossSpectrum.Column(Step)));
											}
										});

										break;
									default:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
								}
							}
							if (_settings.CalcAutoSpectrum)
							{
								// The reference auto spectrum is averaged here only if neither the
								// coherence branch nor the FRF branch has already done so for this
								// block.
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ReferenceAutoSpectrum = Averaging.Linear(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseAutoSpectrum = Averaging.Linear(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
							}
							if (_settings.CalcCrossSpectrum)
							{
								// The response cross spectrum has the same once-per-block guard,
								// since coherence and FRF both already accumulate it.
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Linear(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);
							}

							// Reports elapsed signal time in units of BlockLength: the first block
							// counts in full, and each later block adds its non-overlapped
							// fraction. With Overlap 0.5 and BlockLength 0.5, block 3 reports (1 +
							// 2 × 0.5) × 0.5 = 1.0.
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}

					}
					else
					{
                        //there is no reference signal
                        int avgStep = 1;
						// With no reference, the whole TimeData width is treated as responses, and
						// only ResponseAutoSpectrum is accumulated, whatever the Calc flags say.
						while (avgStep <= _settings.Averages)
						{
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);

							// responses and TimeBlock are taken from the same rows and columns but
							// are built as two separate sub-matrices.
							Matrix<double> responses = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}

							//Frequency transform
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);

							ResponseAutoSpectrum = Averaging.Linear(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);

							// Uses the same elapsed-time formula as the reference branch of linear
							// averaging.
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}
					
				}
					break;
				
					case AveragingTypes.Exponential:
					// Follows the same per-block steps as the linear branch; only the averaging
					// call changes.
					if (this._settings.UniqueReferenceSignalIndex >= 1)
					{
                        //Reference signal exists
						int avgStep = 1;
						while (avgStep <= _settings.Averages)
						{
							// Block offsets follow the same Overlaping rule as in the linear
							// branch, so the same rows are read in the same order.
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);
						
							Vector<double> reference = Vector<double>.Build.Dense(_settings.BlockSize);
							TimeData.Column(this._settings.UniqueReferenceSignalIndex - 1).CopySubVectorTo(reference, offset, 0, _settings.BlockSize);

							Matrix<double> responses = TimeData.RemoveColumn(this._settings.UniqueReferenceSignalIndex - 1).SubMatrix(offset, _settings.BlockSize, 0, _nbChannels - 1);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							Vector<double> referenceWindowed;
							switch (_settings.ReferenceWeightingType)
							{
								case WeightingTypes.Uniform:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
								case WeightingTypes.Hanning:
									referenceWindowed = Time_Windowing.Hanning(reference);
									break;
								case WeightingTypes.KaiserBessel:
									referenceWindowed = Time_Windowing.KaiserBessel(reference);
									break;
								case WeightingTypes.Flattop:
									referenceWindowed = Time_Windowing.Flattop(reference);
									break;
								default:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
							}

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}

							//Frequency transform
							Vector<Complex> referenceFrf = DFT_Transform.Calculate(referenceWindowed);
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Vector<double> referenceAutoSpectrum = AutoSpectrum.Calculate(referenceFrf);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);
							Matrix<Complex> responsesCrossSpectrum = CrossSpectrum.Calculate(referenceFrf, responsesFrf);
							Matrix<Complex> referencesCrossSpectrum = CrossSpectrum.Conjugate(responsesCrossSpectrum);

							//FRF calculation
							if (_settings.CalcCoherence)
							{
								// Exponential averaging receives ExpAverages in place of the block
								// number, so the weight given to each block does not depend on
								// avgStep.
								ReferenceAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceAutoSpectrum, referenceAutoSpectrum);
								ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, responsesAutoSpectrum);
								ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, responsesCrossSpectrum);

								Coherence = FRF.Calculate_Coherence(ResponseCrossSpectrum, ReferenceAutoSpectrum, ResponseAutoSpectrum);
							}
							if (_settings.CalcFRF)
							{
								// The same once-per-block guards as in the linear branch keep each
								// exponential average from taking in a block twice.
								if (!_settings.CalcCoherence) ReferenceAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, responsesCrossSpectrum);

								switch (_settings.FRFEstimator)
								{
									case FRFEstimatorTypes.H1:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
									case FRFEstimatorTypes.H2:
										// ReferenceCrossSpectrum is again updated only on the H2
										// path, with the same ExpAverages weighting as the other
										// accumulators.
										ReferenceCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceCrossSpectrum, referencesCrossSpectrum);
										if (!_settings.CalcCoherence && !_settings.CalcAutoSpectrum) ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, responsesAutoSpectrum);
										OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, _nbChannels - 1);
										Parallel.ForEach(rangePartitioner, (range, loopState) =>
										{
											for (int Step = range.Item1; Step < range.Item2; Step++)
											{
												Frf.SetColumn(Step, FRF.Calculate_H2(ResponseAutoSpectrum.Column(Step), ReferenceCrossSpectrum.Column(Step)));
											}
										});

										break;
									default:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
								}
							}
							if (_settings.CalcAutoSpectrum)
							{
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ReferenceAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, responsesAutoSpectrum);
							}
							if (_settings.CalcCrossSpectrum)
							{
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, responsesCrossSpectrum);
							}

							// Uses the same elapsed-time formula as the linear and max-hold
							// branches: with Overlap 0.5 and BlockLength 0.5, block 3 reports 1.0.
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}

					}
					else
					{
                        //there is no reference signal
						int avgStep = 1;
						while (avgStep <= _settings.Averages)
						{
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);

							Matrix<double> responses = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}


							//Frequency transform
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);

			

							// As in the other no-reference branches, only the response auto
							// spectra are accumulated.
							ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, responsesAutoSpectrum);
							
							// Uses the same elapsed-time formula as the reference branch, so block
							// 1 reports a full BlockLength.
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}

					}
					break;

				
				  // Max-hold mirrors the linear branch step for step, passing avgStep to
				  // Averaging.MaxHold, and reports elapsed time with the linear formula.
				  case AveragingTypes.MaxHold:
					if (this._settings.UniqueReferenceSignalIndex >= 1)
					{
                        //Reference signal exists
						int avgStep = 1;
						while (avgStep <= _settings.Averages)
						{
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);
							
							Vector<double> reference = Vector<double>.Build.Dense(_settings.BlockSize);
							TimeData.Column(this._settings.UniqueReferenceSignalIndex - 1).CopySubVectorTo(reference, offset, 0, _settings.BlockSize);

							Matrix<double> responses = TimeData.RemoveColumn(this._settings.UniqueReferenceSignalIndex - 1).SubMatrix(offset, _settings.BlockSize, 0, _nbChannels - 1);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							Vector<double> referenceWindowed;
							switch (_settings.ReferenceWeightingType)
							{
								case WeightingTypes.Uniform:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
								case WeightingTypes.Hanning:
									referenceWindowed = Time_Windowing.Hanning(reference);
									break;
								case WeightingTypes.KaiserBessel:
									referenceWindowed = Time_Windowing.KaiserBessel(reference);
									break;
								case WeightingTypes.Flattop:
									referenceWindowed = Time_Windowing.Flattop(reference);
									break;
								default:
									referenceWindowed = Time_Windowing.Uniform(reference);
									break;
							}

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}

							//Frequency transform
							Vector<Complex> referenceFrf = DFT_Transform.Calculate(referenceWindowed);
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Vector<double> referenceAutoSpectrum = AutoSpectrum.Calculate(referenceFrf);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);
							Matrix<Complex> responsesCrossSpectrum = CrossSpectrum.Calculate(referenceFrf, responsesFrf);
							Matrix<Complex> referencesCrossSpectrum = CrossSpectrum.Conjugate(responsesCrossSpectrum);

							//FRF calculation
							if (_settings.CalcCoherence)
							{
								// The once-per-block guard pattern applies to the max-hold
								// accumulators as well; Coherence and Frf are then derived from
								// the held spectra, not from an average.
								ReferenceAutoSpectrum = Averaging.MaxHold(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								ResponseAutoSpectrum = Averaging.MaxHold(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
								ResponseCrossSpectrum = Averaging.MaxHold(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);

								Coherence = FRF.Calculate_Coherence(ResponseCrossSpectrum, ReferenceAutoSpectrum, ResponseAutoSpectrum);
							}
							if (_settings.CalcFRF)
							{
								if (!_settings.CalcCoherence) ReferenceAutoSpectrum = Averaging.MaxHold(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseCrossSpectrum = Averaging.MaxHold(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);

								switch (_settings.FRFEstimator)
								{
									case FRFEstimatorTypes.H1:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
									case FRFEstimatorTypes.H2:
										// The held conjugate cross spectrum feeds the same
										// column-parallel H2 computation as in the other branches.
										ReferenceCrossSpectrum = Averaging.MaxHold(avgStep, ReferenceCrossSpectrum, referencesCrossSpectrum);
										if (!_settings.CalcCoherence && !_settings.CalcAutoSpectrum) ResponseAutoSpectrum = Averaging.MaxHold(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
										OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, _nbChannels - 1);
										Parallel.ForEach(rangePartitioner, (range, loopState) =>
										{
											for (int Step = range.Item1; Step < range.Item2; Step++)
											{
												Frf.SetColumn(Step, FRF.Calculate_H2(ResponseAutoSpectrum.Column(Step), ReferenceCrossSpectrum.Column(Step)));
											}
										});
										break;

									default:
										Frf = FRF.Calculate_H1(ResponseCrossSpectrum, ReferenceAutoSpectrum);
										break;
								}
							}

							if (_settings.CalcAutoSpectrum)
							{
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ReferenceAutoSpectrum = Averaging.MaxHold(avgStep, ReferenceAutoSpectrum, referenceAutoSpectrum);
								if (!_settings.CalcCoherence) ResponseAutoSpectrum = Averaging.MaxHold(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
							}
							if (_settings.CalcCrossSpectrum)
							{
								if (!_settings.CalcCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.MaxHold(avgStep, ResponseCrossSpectrum, responsesCrossSpectrum);
							}
							

							// The same elapsed-time formula as linear averaging: with Overlap 0.5
							// and BlockLength 0.5, block 1 reports 0.5.
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}

					}
					else
					{
                        //there is no reference signal
						int avgStep = 1;
						// The no-reference path holds the response auto spectra across all
						// NbChannels columns.
						while (avgStep <= _settings.Averages)
						{
							int offset = Overlaping.Calculate_Offset(avgStep, _settings.BlockSize, _settings.Overlap);

							Matrix<double> responses = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);
							this.TimeBlock = TimeData.SubMatrix(offset, _settings.BlockSize, 0, _nbChannels);

							Matrix<double> responsesWindowed;
							switch (_settings.ResponseWeightingType)
							{
								case WeightingTypes.Uniform:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
								case WeightingTypes.Hanning:
									responsesWindowed = Time_Windowing.Hanning(responses);
									break;
								case WeightingTypes.KaiserBessel:
									responsesWindowed = Time_Windowing.KaiserBessel(responses);
									break;
								case WeightingTypes.Flattop:
									responsesWindowed = Time_Windowing.Flattop(responses);
									break;
								default:
									responsesWindowed = Time_Windowing.Uniform(responses);
									break;
							}

							//Frequency transform
							Matrix<Complex> responsesFrf = DFT_Transform.Calculate(responsesWindowed);
							Matrix<double> responsesAutoSpectrum = AutoSpectrum.Calculate(responsesFrf);

							// avgStep is passed to Averaging.MaxHold in the same way it is passed
							// to Averaging.Linear.
							ResponseAutoSpectrum = Averaging.MaxHold(avgStep, ResponseAutoSpectrum, responsesAutoSpectrum);
							
							OnResultsUpdated(avgStep, (1 + (avgStep - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
							avgStep++;
						}

					}
					break;
			}
		}
		/// <summary>
		/// Overload for plain arrays, using the same layout the matrix overload expects: rows are
		/// samples and columns are channels.
		/// </summary>
		public void OfflineProcessing(double[,] TimeData)
		{
			// DenseOfArray builds a MathNet dense matrix from the array; processing then proceeds
			// exactly as for a matrix input.
			Matrix<double> tmpTimeData = Matrix<double>.Build.DenseOfArray(TimeData);
			OfflineProcessing(tmpTimeData);
		}
        //END OF OfflineProcessing block

	}
}
