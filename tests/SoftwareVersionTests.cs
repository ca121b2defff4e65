/*
 * Checks that SoftwareVersion's < and > compare major, then minor, then patch, so an earlier part
 * decides regardless of later ones: 1.1.9 is below 1.2.3 and 2.0.0 is above it.
 */
using Xunit;

namespace ZENVIRO.Tests
{
    public class SoftwareVersionTests
    {
        [Fact]
        public void DongleVersionCheck()
        {
            SoftwareVersion supported = new SoftwareVersion(1, 2, 3);

            Assert.True(new SoftwareVersion(0, 9, 9) < supported);
            Assert.True(new SoftwareVersion(1, 1, 9) < supported);
            Assert.True(new SoftwareVersion(1, 2, 2) < supported);
            Assert.False(new SoftwareVersion(2, 0, 0) < supported);

            Assert.True(new SoftwareVersion(2, 0, 0) > supported);
            Assert.True(new SoftwareVersion(1, 3, 0) > supported);
            Assert.True(new SoftwareVersion(1, 2, 4) > supported);
            Assert.False(new SoftwareVersion(0, 9, 9) > supported);

            // Equal versions are neither lower nor higher.
            Assert.False(new SoftwareVersion(1, 2, 3) < supported);
            Assert.False(new SoftwareVersion(1, 2, 3) > supported);
        }
    }
}
