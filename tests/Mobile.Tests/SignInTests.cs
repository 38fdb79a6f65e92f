using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Mobile.BLL.Common.BusinessObjects;
using Xunit;

namespace Mobile.Tests
{
    public class SignInTests
    {
        static string FreeLoopbackUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public async Task LogIn_DemoUser_Succeeds_And_WrongPassword_Fails_With_Server_Message()
        {
            string url = FreeLoopbackUrl();
            using (global::Server.App.Start(url))
            {
                Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", url + "/");

                var ok = await new UserAccount().LogIn("demo", "Demo1234", "1.0.0", false, null);
                Assert.True(ok.Successful);
                Assert.Equal("demo", User.Instance.UserName);

                var bad = await new UserAccount().LogIn("demo", "not-the-password", "1.0.0", false, null);
                Assert.False(bad.Successful);
                Assert.Equal("auth_invalid", bad.Messages[0].Code);
                Assert.Equal("The user name or password you entered is incorrect.", bad.Messages[0].Messages[0]);
            }
        }
    }
}
