/*
 * Four distinct single-bit values from 0x1 to 0x8.
 */
namespace Ipp.Wrapper
{
    enum FourierNormalizationMode
    {
        ForwardDivideByN = 0x1,
        InverseDivideByN = 0x2,
        AlwaysDivideBySquareRootN = 0x4,
        NoNormalization = 0x8,
        /// <summary>
        /// The names from here on alias 0x1 or 0x2, so ToString cannot tell them apart.
        /// </summary>
        Positive = ForwardDivideByN,
        DivideByN = ForwardDivideByN,
        ForwardOne = ForwardDivideByN,
        StatisticalUnitaryScalePositiveExponent = InverseDivideByN,
        ForwardNoNormalization_and_InvereNormalized = InverseDivideByN
    }
}
