using System;

namespace SignalProcessing.Library
{
	/// <summary>
	/// Results updated event arguments.
	/// </summary>
	internal class ResultsUpdatedArgs : EventArgs
	{
		/// <summary>
		/// Number of averages.
		/// </summary>
		public readonly int CurrentAverageNumber;

		/// <summary>
		/// Duration of current measurement, s.
		/// </summary>
		public readonly double CurrentTimeElapsed;

		/// <summary>
		/// Start of current measurement, s.
		/// </summary>
		public readonly double CurrentTimeStart;

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="currentAverageNumber">Number of averages.</param>
		/// <param name="currentTimeElapsed">Duration of current measurement, s.</param>
		/// <param name="currentTimeStart">Start of current measurement, s.</param>
		public ResultsUpdatedArgs(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
		{
			// Readonly fields are assigned only here, so each argument object is a fixed snapshot
			// of progress when raised.
			CurrentAverageNumber = currentAverageNumber;
			// Elapsed and start times are both in seconds; nothing here checks their range or
			// sign.
			CurrentTimeElapsed = currentTimeElapsed;
			CurrentTimeStart = currentTimeStart;
		}
	}
}
