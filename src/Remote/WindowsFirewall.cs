namespace DrataFen.Source.Remote;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

// Windows Firewall rule for the remote-control feature, written through the
// HNetCfg.FwPolicy2 COM interface.
//
// Allow() relaunches the app elevated with `--allow-in-firewall`, and
// AddRuleIfAsked() writes the rule in that elevated process.
internal static partial class WindowsFirewall
{
    private const string RuleName = "DrataFen Remote Control";

    // Domain, private and public profiles.
    private const int Networks = 7;

    private const string AllowArgument = "--allow-in-firewall";

    // True when the firewall is open for the port on every profile.
    public static bool IsOpen(int port) => (OpenNetworks(port) & Networks) == Networks;

    // Elevate and let AddRuleIfAsked() write the rule, then return to whatever
    // asked. A cancelled prompt has nothing to wait for.
    public static void Allow()
    {
        var program = Environment.ProcessPath;
        if (program is null)
            return;

        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, AllowArgument)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            // Waiting lets the caller check IsOpen() once the elevated process has finished
            // writing.
            process?.WaitForExit();
        }
        catch (Win32Exception)
        {
            // The prompt was cancelled.
        }
    }

    // Runs when the app is launched with AllowArgument (the elevation `Allow()`
    // asks for). Returns whether `arguments` asked for it; `added` says whether
    // the rule could be written.
    public static bool AddRuleIfAsked(string[] arguments, out bool added)
    {
        added = false;
        // Only the first argument is checked, so the flag must come first.
        if (arguments is not { Length: >= 1 } || arguments[0] != AllowArgument)
            return false;

        var program = Environment.ProcessPath;
        // Returning true still tells the caller the launch was the elevated one, with added left
        // false.
        if (program is null)
            return true;

        try
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))!;

            // Inbound rules already there for this program are given a unique
            // name first, so that Remove, which goes by name, takes exactly them.
            var toRemove = new List<object>();
            foreach (dynamic rule in policy.Rules)
            {
                // Direction 1 is inbound; the path compare ignores case because Windows paths do,
                // so a rule stored with different casing is still replaced.
                if (rule.Direction == 1 && string.Equals((string)rule.ApplicationName, program, StringComparison.OrdinalIgnoreCase))
                    toRemove.Add(rule);
            }

            // Renaming and removing happen after the enumeration so the Rules collection is not
            // changed while it is being walked.
            foreach (dynamic rule in toRemove)
            {
                var name = $"DrataFen {Guid.NewGuid()}";
                rule.Name = name;
                // Remove deletes every rule carrying the given name, so the fresh GUID name limits
                // it to this one rule and leaves any other rule that happened to share its old
                // name.
                policy.Rules.Remove(name);
            }

            // The new rule is added only after the old ones are gone, so exactly one rule for this
            // program remains.
            policy.Rules.Add(Rule(program));
            added = true;
        }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // The policy is read-only to this process, or there is no firewall
            // service to hand a rule to — either way it cannot be made here.
        }

        return true;
    }

    // An inbound TCP allow rule for `program` on every profile, named RuleName.
    private static object Rule(string program)
    {
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"))!;
        rule.Name = RuleName;
        rule.ApplicationName = program;
        rule.Protocol = 6; // TCP
        rule.Direction = 1; // inbound
        rule.Action = 1; // allow
        // The same bitmask as Networks: domain 1, private 2, public 4, which add up to 7.
        rule.Profiles = Networks; // domain, private, public
        rule.Enabled = true;

        return rule;
    }
}
