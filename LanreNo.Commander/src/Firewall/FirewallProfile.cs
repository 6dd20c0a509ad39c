namespace LanreNo.Commander.Firewall
{
    /// <summary>
    /// One profile of a host's firewall (Domain, Private, Public) and whether it is on.
    /// </summary>
    internal sealed class FirewallProfile
    {
        public string ProfileType { get; set; }

        public bool IsOn { get; set; }
    }
}
