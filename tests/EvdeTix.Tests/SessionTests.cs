using System.Net;
using EvdeTix.Lesson;
using Newtonsoft.Json;
using Rain.Conf;
using Rain.Data;
using RainUtils;
using Xunit;

namespace EvdeTix.Tests
{
    public class SessionTests
    {
        [Fact]
        public void AddinServerTriesTheConfiguredPortsInOrderOnLoopback()
        {
            Assert.Equal(new[] { 36001, 36002, 36003 }, TcpUtils.AppServerPorts);
            Assert.Equal(IPAddress.Loopback, TcpUtils.GetLocalIPAddress(Config.USELOCALHOST4SOCKETBETWEENPROCS));
        }

        [Fact]
        public void TheUsersAvatarAddressIsKeptForTheDownload()
        {
            RainUserBase user = new RainUserBase();
            user.update("{\"UserID\":12,\"Auth\":\"a\",\"avatar\":\"http://127.0.0.1:8080/a.png\"}");
            Assert.Equal("http://127.0.0.1:8080/a.png", user.Avatar);
        }

        [Fact]
        public void LogoutDropsTheAvatarFile()
        {
            RainUser user = new RainUser { UserID = 12, Auth = "a", avatarLocalPath = "avatar.png" };
            user.Logout();
            Assert.Null(user.avatarLocalPath);
            Assert.False(user.IsLogined);
        }

        [Fact]
        public void PresentationMessageFillsWhatPresentationUpdatedTakes()
        {
            ActivePresRet ret = new ActivePresRet(null);
            JsonConvert.PopulateObject("{\"op\":\"presentationupdated\",\"lessonid\":5,\"hwnd\":3,\"fullname\":\"a.pptx\","
                + "\"presentation\":{\"PresentationID\":9,\"DataCompleted\":true},\"slideinfos\":[{\"SlideID\":21,\"SlideIndex\":1}]}", ret);
            Assert.Equal("a.pptx", ret.fullname);
            Assert.Equal(9, ret.presentation.PresentationID);
            Assert.True(ret.presentation.DataCompleted);
            Assert.Equal(21, Assert.Single(ret.slideinfos).SlideID);
        }
    }
}
