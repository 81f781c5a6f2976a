/*
 * Pins down the EqualOrGreater and EqualOrLess extensions on Version: the revision decides between
 * otherwise equal versions, and a three-part version ranks no higher than the same version with
 * revision 0.
 */
using System;
using DraraRel.WindowsAgent.Common.Extensions;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Common
{
    /// <summary>
    /// The Windows version rule behind the IPv6 and network-hint minimums.
    /// </summary>
    public class VersionExtensionTests
    {
        [Fact]
        public void Revision_counts_and_a_missing_one_is_zero()
        {
            Assert.False(new Version(10, 0, 17763, 5).EqualOrGreater(new Version(10, 0, 17763, 10)));
            Assert.False(new Version(10, 0, 17763, 10).EqualOrLess(new Version(10, 0, 17763, 5)));
            // A three-part Version has revision -1 in .NET, so this shows it ranks no higher than
            // revision 0.
            Assert.True(new Version(10, 0, 17763, 0).EqualOrGreater(new Version(10, 0, 17763)));
        }
    }
}
