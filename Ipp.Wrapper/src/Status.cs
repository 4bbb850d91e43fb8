namespace Ipp.Wrapper
{
    /// <summary>
    /// Native status code returned by every call; the callers name the no-error value three ways.
    /// </summary>
    enum Status : int
    {
        StsNoErr = 0,
        NoErr = StsNoErr,
        NoError = StsNoErr
    }
}
