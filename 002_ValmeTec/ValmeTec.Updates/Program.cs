using System;
using System.Diagnostics;
using System.IO;

namespace ValmeTec.Updates
{
    /// <summary>
    /// ValmeTec.Updates.exe, which Utilities.PromptUserForAclPermissions starts elevated with
    /// --currentUser "user" --restartArguments "the program's arguments": it adds the firewall
    /// rule for the media web server's port and starts ValmeTec.exe again from its own folder.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            Firewall.EnsureFirewallRuleIsPresent("ValmeTec Server", Configuration.Instance.Port);

            int restart = Array.IndexOf(args, "--restartArguments");
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Process.Start(Path.Combine(folder, "ValmeTec.exe"), restart >= 0 && restart + 1 < args.Length ? args[restart + 1] : "");
        }
    }
}
