// Stand-in for the WindowsFirewallHelper package, which NuGet does not serve here.
// It changes no real firewall: the rules it is given are kept in memory for the life of the process.
// Only what SharedDataService's Program calls is here.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public enum FirewallAction
    {
        Allow
    }

    public enum FirewallProtocol
    {
        TCP,
        UDP
    }

    public enum FirewallProfiles
    {
        Private
    }

    public interface IRule
    {
        string Name { get; }
    }

    public class FirewallProfile
    {
        public FirewallProfiles Type { get; set; }
    }

    public interface IFirewall
    {
        bool IsSupported { get; }

        ICollection<IRule> Rules { get; }

        IRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort port, FirewallProtocol protocol);

        FirewallProfile GetProfile();
    }

    public class FirewallManager : IFirewall
    {
        public static IFirewall Instance { get; } = new FirewallManager();

        /// <summary>
        /// Always true in this stub; the real FirewallManager reports whether the system firewall
        /// can be used.
        /// </summary>
        public bool IsSupported => true;

        public ICollection<IRule> Rules { get; } = new List<IRule>();

        public IRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort port, FirewallProtocol protocol)
        {
            return new PortRule { Name = name };
        }

        public FirewallProfile GetProfile()
        {
            return new FirewallProfile { Type = FirewallProfiles.Private };
        }

        private class PortRule : IRule
        {
            public string Name { get; set; }
        }
    }
}
