namespace SignalProcessing.Library
{
	/// <summary>
	/// Overall level meter settings.
	/// </summary>
	internal class OverallSettings
	{
		/// <summary>
		/// Backing fields for a coupled pair: setting either property rewrites the other, so the
		/// ratio stays 2 to 1.
		/// </summary>
		private double _expAveragingTime;
		private double _expTau;

		/// <summary>
		/// Window length
		/// </summary>
		public int FrequencySpan { get; set; }

		/// <summary>
		/// Averaging interval, s.
		/// </summary>
		public double AveragingInterval { get; set; }

		/// <summary>
		/// Part of exponential averaging, s
		/// </summary>
		public double ExpAveragingTime
		{
			get { return _expAveragingTime; }
			set
			{
				_expAveragingTime = value;
				// Keeps the time constant at half the averaging time, e.g. 0.25 s gives 0.125.
				_expTau = _expAveragingTime / 2;
			}
		}

		/// <summary>
		/// Part of exponential averaging, number of averages.
		/// </summary>
		public double ExpTau
		{
			get { return _expTau; }
			set
			{
				_expTau = value;
				// Inverse of the averaging time setter, e.g. a tau of 0.125 gives 0.25 s.
				_expAveragingTime = _expTau * 2;
			}
		}

		/// <summary>
		/// Averaging type.
		/// </summary>
		public OverallAveragingTypes AveragingType { get; set; }

		/// <summary>
		/// Acoustic weighting type.
		/// </summary>
		public AcousticWeightingTypes AcousticWeightingType { get; set; }

		/// <summary>
		/// Class constructor.
		/// </summary>
		public OverallSettings()
		{
			FrequencySpan = 1024;
			AveragingInterval = 1.0;
			// Set through the property so the time constant starts in step at 0.125.
			ExpAveragingTime = 0.25;
			AveragingType = OverallAveragingTypes.Exponential;
			AcousticWeightingType = AcousticWeightingTypes.Linear;
		}
	}
}
