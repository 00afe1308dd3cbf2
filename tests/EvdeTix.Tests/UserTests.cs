/*
 * Checks that RainUserConfig.SetProperties copies settings from another config, including its
 * false values and the nested DanmukuConfig.
 */
using Newtonsoft.Json;
using Rain.Data.Conf;
using Xunit;

namespace EvdeTix.Tests
{
    public class UserTests
    {
        [Fact]
        public void UpdatedSettingsAreCopied()
        {
            RainUserConfig conf = new RainUserConfig();
            JsonConvert.PopulateObject("{\"problem_show_answer\":true,\"DanmukuConfig\":{\"SpeedRatio\":2}}", conf);
            RainUserConfig current = new RainUserConfig { show_user_profile = true };
            current.SetProperties(conf);
            Assert.True(current.problem_show_answer);
            // The source's default false overwrites true, so the copy is not limited to the keys
            // present in the JSON.
            Assert.False(current.show_user_profile);
            Assert.Equal(2, current.DanmukuConfig.SpeedRatio);
        }
    }
}
