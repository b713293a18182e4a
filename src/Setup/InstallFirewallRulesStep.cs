/*
 * Adds and removes inbound allow rules in Windows Firewall through netsh for two programs under
 * the Support folder. Each rule is named after its program's file name without extension.
 */
using System.IO;
using System.Linq;

namespace Dawn.Setup
{
    public class InstallFirewallRulesStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallFirewallRulesStep(DawnSession session)
        {
            _session = session;
        }

        private string[] Programs => new[]
        {
            _session.GetSupportPath("oculus-client", "OculusClient.exe"),
            _session.GetSupportPath("oculus-librarian", "OVRLibraryService.exe")
        };

        protected override bool InstallImpl()
        {
            // All stops at the first failing netsh call, so later rules are then not added.
            return Programs.All(program => Netsh("add", program, " dir=in action=allow enable=yes"));
        }

        protected override bool UninstallImpl()
        {
            var ret = true;
            foreach (var program in Programs)
            {
                // Because &= evaluates Netsh every time, even after a failure, every rule gets a
                // delete attempt, and the result is true only if all of them succeeded.
                ret &= Netsh("delete", program, "");
            }
            return ret;
        }

        private static bool Netsh(string verb, string program, string options)
        {
            return Mixins.ExecuteProcessMixin("netsh",
                $"advfirewall firewall {verb} rule name=\"{Path.GetFileNameWithoutExtension(program)}\" program=\"{program}\"{options}");
        }
    }
}
