using System;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Works out where each block starts in a buffer of overlapping blocks.
    /// </summary>
    internal static class Overlaping
    {
		/// <summary>
		/// This function calculates offset of the sample based on current average number.
		/// </summary>
		/// <param name="currentavg">Average number that is being processed should be forwarded here.</param>
		/// <param name="blocksize">Size of single sample (usualy spectrum length).</param>
		/// <param name="overlap">Overlap (in perc) between last and next measurement,
		/// would not be applied if process mode is linear function. </param>
        /// <returns>Starting index for copy to sample array/buffer. </returns>
        public static int Calculate_Offset(int currentavg, int blocksize, double overlap)
        {
            // offset = round((currentavg - 1) * blocksize * (1 - overlap)). overlap is a fraction
            // from 0 to 1. For example, currentavg 3, blocksize 1024 and overlap 0.5 give 1024.
            int offset;

            // The product is formed as an int before the double multiply, so very large counts
            // times blocksize can overflow. Math.Round rounds halves to even.
            double ftemp = Math.Round(((currentavg - 1) * blocksize * (1 - overlap)));

            offset = (int)ftemp;

            return offset;
        }
    }
}
