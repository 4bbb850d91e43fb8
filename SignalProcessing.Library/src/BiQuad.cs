/*
 * Holds one second-order section's b and a coefficients; the constructor fixes b0 and a0 at 1.
 */
namespace SignalProcessing.Library
{
    internal struct BiQuad
    {
        public double b0, b1, b2;
        public double a0, a1, a2;

        public BiQuad(double b1, double b2, double a1, double a2)
        {
            b0 = 1.0;
            this.b1 = b1;
            this.b2 = b2;

            a0 = 1.0;
            this.a1 = a1;
            this.a2 = a2;
        }
    }
}
