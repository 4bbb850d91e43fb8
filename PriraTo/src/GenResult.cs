/*
 * Bundles a result string, a peak value, and the succeed and eqfound flags into one value, with
 * the constructor setting every field.
 */
namespace PriraTo
{
    internal struct GenResult
    {
        public string result;
        public float peak;
        public bool succeed;
        public bool eqfound;

        public GenResult(string result, float peak, bool succeed, bool eqfound)
        {
            this.result = result;
            this.peak = peak;
            this.succeed = succeed;
            this.eqfound = eqfound;
        }
    }
}
