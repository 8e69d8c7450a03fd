using Xunit;

namespace Launcher.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void ConfigCryptoRoundTrips()
        {
            var blob = PCLauncher.Services.ConfigCrypto.EncryptString("{}");
            Assert.Equal("{}", PCLauncher.Services.ConfigCrypto.DecodeToString(blob));
        }
    }
}
