/*
 * Two-value flag backed by int, so it occupies four bytes.
 */
namespace Ipp.Wrapper
{
    enum Bool : int
    {
        False = 0,
        True = 1
    }
}
