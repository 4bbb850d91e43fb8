namespace PriraTo
{
    /// <summary>
    /// ApplicationSettings.IntegrateDifferentiate: negative values integrate, positive values
    /// differentiate, the magnitude is the order.
    /// </summary>
    public enum IntegrateDifferentiateTypes
    {
        Integrate2 = -2,
        Integrate1 = -1,
        None = 0,
        Differentiate1 = 1,
        Differentiate2 = 2
    }
}
