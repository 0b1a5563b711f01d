// Stand-in for Windows Firewall, which these machines lack: the part of the WindowsFirewallHelper
// package that Worker.cs calls, compiled into the helper when it is not built on Windows.
// One firewall per process, holding its rules in memory; no real firewall is touched.
using System.Collections;
using System.Net;
using WindowsFirewallHelper.FirewallRules;

namespace WindowsFirewallHelper
{
    public enum FirewallAction { Allow }

    public enum FirewallDirection { Inbound, Outbound }

    public enum FirewallProtocol { Any, TCP, UDP }

    public enum FirewallPortType { All }

    public enum EdgeTraversalAction { Allow }

    public interface IFirewallRule
    {
        string Name { get; }
        FirewallAction Action { get; set; }
        FirewallProtocol Protocol { get; set; }
        FirewallDirection Direction { get; set; }
        Addresses.NetworkAddress[] LocalAddresses { get; set; }
        Addresses.NetworkAddress[] RemoteAddresses { get; set; }
        FirewallPortType LocalPortType { get; set; }
    }

    public sealed class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public FirewallRuleCollection Rules { get; } = new FirewallRuleCollection();

        // Makes a rule for the program at the path; it is in force once it is added to Rules.
        public IFirewallRule CreateApplicationRule(string name, FirewallAction action, string applicationPath)
        {
            return new FirewallWASRuleWin7(name, action, applicationPath);
        }
    }

    public sealed class FirewallRuleCollection : IEnumerable<IFirewallRule>
    {
        private readonly List<IFirewallRule> _rules = new List<IFirewallRule>();

        public void Add(IFirewallRule rule)
        {
            lock (_rules) _rules.Add(rule);
        }

        public bool Remove(IFirewallRule rule)
        {
            lock (_rules) return _rules.Remove(rule);
        }

        // Walks a copy, so that a rule can be removed while the rules are walked.
        public IEnumerator<IFirewallRule> GetEnumerator()
        {
            lock (_rules) return _rules.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace WindowsFirewallHelper.Addresses
{
    // An address that a rule matches; "*" is any address.
    public sealed record NetworkAddress(IPAddress Address)
    {
        public static NetworkAddress Parse(string text)
        {
            return new NetworkAddress(text == "*" ? IPAddress.Any : IPAddress.Parse(text));
        }
    }
}

namespace WindowsFirewallHelper.FirewallRules
{
    public sealed class FirewallWASRuleWin7 : IFirewallRule
    {
        public FirewallWASRuleWin7(string name, FirewallAction action, string applicationName)
        {
            Name = name;
            Action = action;
            ApplicationName = applicationName;
        }

        public string Name { get; }
        public string ApplicationName { get; }
        public FirewallAction Action { get; set; }
        public FirewallProtocol Protocol { get; set; }
        public FirewallDirection Direction { get; set; }
        public Addresses.NetworkAddress[] LocalAddresses { get; set; }
        public Addresses.NetworkAddress[] RemoteAddresses { get; set; }
        public FirewallPortType LocalPortType { get; set; }
        public EdgeTraversalAction EdgeTraversalOptions { get; set; }
    }
}
