/*
 * Reads settings loaded from the test configuration. It checks that SERVER_HOST and WS_HOST are
 * derived from SERVER_INDEX each time they are read, not fixed at startup.
 */
using Rain.Conf;
using Xunit;

namespace EvdeTix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsComeFromTheConfigFile()
        {
            Assert.True(Config.USELOCALHOST4SOCKETBETWEENPROCS);
            Assert.False(Config.IS_DEBUG);
            Assert.Equal("evdetix", Config.BUCKET);
            Assert.Equal("http://127.0.0.1:8083/", Config.QINIU_BUCKET_URL);
        }

        [Fact]
        public void HostsFollowTheServerIndex()
        {
            Assert.Equal(0, Config.SERVER_INDEX);
            Assert.Equal("http://127.0.0.1:8080", Config.SERVER_HOST);
            Assert.Equal("ws://127.0.0.1:8080/wsapp", Config.WS_HOST);
            // SERVER_INDEX is static shared state. Index 1 moves both hosts to port 8081, and the
            // finally block puts it back to 0 so later tests see the default hosts.
            Config.SERVER_INDEX = 1;
            try
            {
                Assert.Equal("http://127.0.0.1:8081", Config.SERVER_HOST);
                Assert.Equal("ws://127.0.0.1:8081/wsapp", Config.WS_HOST);
            }
            finally
            {
                Config.SERVER_INDEX = 0;
            }
        }
    }
}
