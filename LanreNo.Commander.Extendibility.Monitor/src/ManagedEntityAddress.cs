using System;
using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// ManagedEntityAddress stores the Guid-based address of a managed host and optionally a guest entity.
    /// </summary>
    [DataContract(Namespace="http://lanreno.com/Monitor")]
    public struct ManagedEntityAddress : IEquatable<ManagedEntityAddress>
    {
        /// <summary>
        /// Instantiates a new copy of the <see cref="ManagedEntityAddress"/> class.
        /// </summary>
        /// <param name="host">The host Guid.</param>
        /// <param name="guest">The optional guest Guid.</param>
        public ManagedEntityAddress(Guid host, Guid guest)
            : this()
        {
            // The ": this()" initializer zeroes every field first, since a struct constructor must
            // fully assign the struct before it can set auto-properties.
            this.Host = host;
            this.Guest = guest;
        }

        /// <summary>
        /// Instantiates a new copy of the <see cref="ManagedEntityAddress"/> class for a host only.
        /// </summary>
        /// <param name="host">The host Guid.</param>
        public ManagedEntityAddress(Guid host)
            : this()
        {
            // Guest keeps the Guid.Empty set by ": this()", which marks a host-only address.
            this.Host = host;
        }

        /// <summary>
        /// Gets or sets the host guid.
        /// </summary>
        [DataMember()]
        public Guid Host { get; private set; }

        /// <summary>
        /// Gets or sets the guest guid.  A value of Guid.Empty with no guest specified.
        /// </summary>
        [DataMember()]
        public Guid Guest { get; private set; }

        /// <summary>
        /// Compares the equality of the ManagedEntityAddress.
        /// </summary>
        /// <param name="other">The address to compare.</param>
        public bool Equals(ManagedEntityAddress other)
        {
            // Both Guids must match, so a host-only address equals one built with Guid.Empty as
            // guest.
            return this.Host == other.Host && this.Guest == other.Guest;
        }

        /// <summary>
        /// Compares the equality of the ManagedEntityAddress.
        /// </summary>
        /// <param name="obj">The address object to compare.</param>
        public override bool Equals(object obj)
        {
            // A boxed struct is never null, so this branch always returns false.
            if (obj == null)
                return base.Equals(obj);

            if (!(obj is ManagedEntityAddress))
                return false;

            return Equals((ManagedEntityAddress)obj);
        }

        /// <summary>
        /// Gets the hash code for the ManagedEntityAddress.
        /// </summary>
        public override int GetHashCode()
        {
            // Equal addresses always give equal hashes; swapping host and guest also gives the
            // same hash, which is only a collision.
            return this.Host.GetHashCode() ^ this.Guest.GetHashCode();
        }

        /// <summary>
        /// Implements the == operator.
        /// </summary>
        /// <param name="address1">The left side argument.</param>
        /// <param name="address2">The right side argument.</param>
        /// <returns>True if both addresses are equal.</returns>
        public static bool operator ==(ManagedEntityAddress address1, ManagedEntityAddress address2)
        {
            // Both operators defer to the typed Equals, so they always agree with it and avoid
            // boxing.
            return address1.Equals(address2);
        }

        /// <summary>
        /// Implements the != operator.
        /// </summary>
        /// <param name="address1">The left side argument.</param>
        /// <param name="address2">The right side argument.</param>
        /// <returns>True if the addresses are not equal.</returns>
        public static bool operator !=(ManagedEntityAddress address1, ManagedEntityAddress address2)
        {
            return !address1.Equals(address2);
        }
    }
}
