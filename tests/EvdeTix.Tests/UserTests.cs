using Newtonsoft.Json;
using Rain.Data;
using Rain.Data.Conf;
using Xunit;

namespace EvdeTix.Tests
{
    public class UserTests
    {
        [Fact]
        public void UserFromTheAddinIsLoggedInUntilLogout()
        {
            RainUserBase user = new RainUserBase();
            user.update("{\"UserID\":12,\"Auth\":\"t0k\",\"PPT_Config_Data\":{\"show_user_profile\":true,\"DanmukuConfig\":{\"SpeedRatio\":1.5}}}");
            Assert.True(user.IsLogined);
            Assert.True(user.PPT_Config_Data.show_user_profile);
            Assert.Equal(1.5, user.PPT_Config_Data.DanmukuConfig.SpeedRatio);
            user.Logout();
            Assert.False(user.IsLogined);
        }

        [Fact]
        public void UserWithoutAuthIsNotLoggedIn()
        {
            RainUserBase user = new RainUserBase();
            user.update("{\"UserID\":12}");
            Assert.False(user.IsLogined);
        }

        [Fact]
        public void UpdatedSettingsAreCopiedAndMarkTheConfigModified()
        {
            RainUserConfig conf = new RainUserConfig();
            JsonConvert.PopulateObject("{\"problem_show_answer\":true,\"DanmukuConfig\":{\"SpeedRatio\":2}}", conf);
            RainUserConfig current = new RainUserConfig();
            current.SetProperties(conf);
            Assert.True(current.problem_show_answer);
            Assert.False(current.show_user_profile);
            Assert.Equal(2, current.DanmukuConfig.SpeedRatio);
            Assert.True(current.IsModified);
        }

        [Fact]
        public void EqualSettingsLeaveTheConfigUnmodified()
        {
            RainUserConfig current = new RainUserConfig();
            current.SetProperties(new RainUserConfig());
            Assert.False(current.IsModified);
        }
    }
}
