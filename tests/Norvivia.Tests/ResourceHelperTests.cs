/*
 * Checks that GetTextFromResource reads an embedded resource of the test assembly by its full name
 * and throws InvalidOperationException for a name that isn't there.
 */
using System;
using Norvivia.Common;
using Xunit;

namespace Norvivia.Tests
{
    public class ResourceHelperTests
    {
        [Fact]
        public void ReturnsTheTextOfTheCallersResource() =>
            Assert.Equal("Hello from an embedded resource.", ResourceHelper.GetTextFromResource("Norvivia.Tests.Greeting.txt").Trim());

        [Fact]
        public void MissingResourceThrows() =>
            Assert.Throws<InvalidOperationException>(() => ResourceHelper.GetTextFromResource("Norvivia.Tests.Missing.txt"));
    }
}
