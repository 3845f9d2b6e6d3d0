/*
 * Checks that SendMethods.AvailableHosts, with the stubs folder searched first on the PATH, lists
 * this machine's name in UNC form and puts \\localhost last.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace TranSec.Tests
{
    public class AvailableHostsTests
    {
        [Fact]
        public void ListsThisMachineFromNetViewThenLocalhost()
        {
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // Prepending the folder makes programs in stubs win over same-named ones elsewhere on
            // the PATH, for this process and any child it starts.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            var hosts = SendMethods.AvailableHosts.Select(host => host.SystemName).ToList();

            Assert.Contains(@"\\" + Dns.GetHostName(), hosts);
            Assert.Equal(@"\\localhost", hosts.Last());
        }
    }
}
