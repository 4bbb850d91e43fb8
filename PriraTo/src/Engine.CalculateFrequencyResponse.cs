using System.Timers;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Complex;
using SignalProcessing.Library;
using Device.MCCAPI;
using Utility.HDF5;

namespace PriraTo
{
    /// <summary>
    /// Multi-channel test engine library for software defined audio hardware
    /// </summary>
    public partial class Engine
    {

    }
}
