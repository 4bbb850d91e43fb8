using System.IO;
using Xunit;

namespace PriraTo.Tests
{
    public class ConsoleSetupTests
    {
        [Fact]
        public void VersionPrintsProductAndVersion()
        {
            string output = new Home().Console("Version");
            Assert.Contains("PriraTo - Version 1.0.0.0", output);
        }
    }
}
