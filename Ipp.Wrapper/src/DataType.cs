/*
 * Int-backed element-type codes where TypeUndef is -1 and the rest run without gaps from 0 to 20.
 */
namespace Ipp.Wrapper
{
    enum DataType : int
    {
        TypeUndef = -1,
        Type1u    =  0,
        Type8u    =  1,
        /// <summary>
        /// From here each c-suffixed name directly follows its base name, one higher, while Type1u
        /// has no c pair.
        /// </summary>
        Type8uc   =  2,
        Type8s    =  3,
        Type8sc   =  4,
        Type16u   =  5,
        Type16uc  =  6,
        Type16s   =  7,
        Type16sc  =  8,
        Type32u   =  9,
        Type32uc  = 10,
        Type32s   = 11,
        Type32sc  = 12,
        Type32f   = 13,
        Type32fc  = 14,
        Type64u   = 15,
        Type64uc  = 16,
        Type64s   = 17,
        Type64sc  = 18,
        Type64f   = 19,
        Type64fc  = 20
    }
}
