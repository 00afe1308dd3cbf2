/*
 * Checks how the program reaches the add-in server and when a user counts as logged in. The server
 * list holds three fixed ports on loopback, and IsLogined depends on Auth being set, not on UserID
 * alone.
 */
using System.Net;
using Rain.Conf;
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
        public void AUserWithAuthIsLoggedInUntilLogoutDropsItAndTheAvatarFile()
        {
            // A UserID without Auth is not logged in.
            Assert.False(new RainUser { UserID = 12 }.IsLogined);
            RainUser user = new RainUser { UserID = 12, Auth = "a", avatarLocalPath = "avatar.png" };
            Assert.True(user.IsLogined);
            // Logout clears both the auth state and avatarLocalPath.
            user.Logout();
            Assert.Null(user.avatarLocalPath);
            Assert.False(user.IsLogined);
        }
    }
}
