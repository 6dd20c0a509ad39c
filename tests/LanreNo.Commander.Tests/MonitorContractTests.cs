/*
 * Checks the value-equality rules of the monitor's policy states and entity addresses. Both
 * compare field by field through ==, != and Equals, and both reject null and objects of other
 * types; a policy state's hash code follows its category and state.
 */
using System;
using LanreNo.Commander.Extendibility.Monitor;
using Xunit;

namespace LanreNo.Commander.Tests
{
    public class MonitorContractTests
    {
        [Fact]
        public void PolicyStatesAreEqualOnlyWhenCategoryAndStateMatch()
        {
            var warning = new PolicyState(Category.Processor, State.Warning);
            Assert.True(warning == new PolicyState(Category.Processor, State.Warning));
            Assert.True(warning != new PolicyState(Category.Processor, State.Critical));
            Assert.True(warning != new PolicyState(Category.Unknown, State.Warning));
            Assert.Equal(warning.GetHashCode(), new PolicyState(Category.Processor, State.Warning).GetHashCode());
            Assert.False(warning.Equals((object)null));
            Assert.False(warning.Equals("Warning"));
        }

        [Fact]
        public void HostOnlyAddressEqualsAddressWithEmptyGuest()
        {
            Guid host = Guid.NewGuid(), guest = Guid.NewGuid();
            // A host-only address is built with an empty guest, so it matches the two-argument
            // form with Guid.Empty, while swapping host and guest makes a different address.
            Assert.True(new ManagedEntityAddress(host) == new ManagedEntityAddress(host, Guid.Empty));
            Assert.True(new ManagedEntityAddress(host) != new ManagedEntityAddress(host, guest));
            Assert.True(new ManagedEntityAddress(host, guest) != new ManagedEntityAddress(guest, host));
            Assert.False(new ManagedEntityAddress(host).Equals(host));
        }
    }
}
