using LannoLix.Core.Application.Security;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// Reading a user's groups from this machine's account store.
    /// </summary>
    public class PermissionTests
    {
        [Fact]
        public void RootIsInTheRootGroup()
        {
            Assert.Contains("root", new FrPermission().GetUserGroups("root").ToArray());
        }

        [Fact]
        public void UnknownUserHasNoGroups()
        {
            Assert.Empty(new FrPermission().GetUserGroups("no-such-user"));
        }
    }
}
