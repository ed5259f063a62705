/*
 * Checks that the embedded _7zDec and Packages resources are present by comparing only their
 * leading bytes.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Setup.Tests
{
	public class ResourcesTests
	{
		[Fact]
		public void SetupCarries7zDecAndPackages()
		{
			Assert.Equal("MZ", Encoding.ASCII.GetString(Properties.Resources._7zDec, 0, 2));
			Assert.Equal(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, Properties.Resources.Packages.Take(6));
		}
	}
}
