using System;
using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// PolicyState represents the healthy state of a given policy.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public struct PolicyState : IEquatable<PolicyState>
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="PolicyState"/> class.
        /// </summary>
        /// <param name="category">The health category.</param>
        /// <param name="state">The state.</param>
        public PolicyState(Category category, State state)
            : this()
        {
            // The ": this()" initializer zeroes the struct first so the auto-properties can be
            // assigned here.
            this.Category = category;
            this.State = state;
        }

        /// <summary>
        /// Gets or sets the health category.
        /// </summary>
        [DataMember()]
        public Category Category { get; private set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        [DataMember()]
        public State State { get; private set; }

        /// <summary>
        /// Compares the equality of the policy state.
        /// </summary>
        /// <param name="other">The state to compare.</param>
        public bool Equals(PolicyState other)
        {
            // Two policy states are equal only when both the category and the state match.
            return this.Category == other.Category && this.State == other.State;
        }

        /// <summary>
        /// Compares the equality of the policy state.
        /// </summary>
        /// <param name="obj">The policy state object to compare.</param>
        public override bool Equals(object obj)
        {
            // A boxed struct is never null, so this branch always returns false.
            if (obj == null)
                return base.Equals(obj);

            if (!(obj is PolicyState))
                return false;

            return Equals((PolicyState)obj);
        }

        /// <summary>
        /// Gets the hash code for the PolicyState.
        /// </summary>
        public override int GetHashCode()
        {
            // Combines both member hashes, so states equal under Equals always hash alike.
            return this.Category.GetHashCode() ^ this.State.GetHashCode();
        }

        /// <summary>
        /// Implements the == operator.
        /// </summary>
        /// <param name="state1">The left side argument.</param>
        /// <param name="state2">The right side argument.</param>
        /// <returns>True if both states are equal.</returns>
        public static bool operator ==(PolicyState state1, PolicyState state2)
        {
            // Both operators defer to the typed Equals, so they always agree with it and avoid
            // boxing.
            return state1.Equals(state2);
        }

        /// <summary>
        /// Implements the != operator.
        /// </summary>
        /// <param name="state1">The left side argument.</param>
        /// <param name="state2">The right side argument.</param>
        /// <returns>True if the states are not equal.</returns>
        public static bool operator !=(PolicyState state1, PolicyState state2)
        {
            return !state1.Equals(state2);
        }
    }
}
