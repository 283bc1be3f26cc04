/*
 * Checks that GetLocalIP succeeds and gives one of the addresses DNS resolves for this host's own
 * name.
 */
using System.Net;
using NorlaVo.NetWork;
using Xunit;

namespace NorlaVo.Tests
{
    public class NetWorkTests
    {
        [Fact]
        public void GetLocalIPGivesAnAddressOfThisHost()
        {
            IPAddress ip;
            Assert.True(JalroMexNetWork.GetLocalIP(out ip));
            Assert.Contains(ip, Dns.GetHostAddresses(Dns.GetHostName()));
        }
    }
}
