/*
 * Adds the runtime support path to the front of the machine-level Path and sets OculusBase to the
 * install path, and reverses both on uninstall. Both helpers report true, so failures only show up
 * as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dawn.Models;

namespace Dawn.Setup
{
    public class SetEnvironmentVariablesStep : SetupStep
    {
        private readonly DawnSession _session;

        public SetEnvironmentVariablesStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            return UpdatePath(true) && UpdateOculusBase(true);
        }

        protected override bool UninstallImpl()
        {
            var ret = true;
            // Non-short-circuit &= so OculusBase is cleared even if the Path update fails.
            ret &= UpdatePath(false);
            ret &= UpdateOculusBase(false);
            return ret;
        }

        private bool UpdatePath(bool add)
        {
            var path = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);
            var addition = _session.GetSupportPath("oculus-runtime", null);
            // The machine Path is split on the platform separator into entries so that whole
            // entries can be compared.
            var pathList = new List<string>(path.Split(Path.PathSeparator));

            var changed = false;
            if (add)
            {
                // Contains is an exact, case-sensitive match, so an entry that differs only in
                // case or a trailing backslash is added again.
                if (!pathList.Contains(addition))
                {
                    // For example, "C:\A;C:\B" with addition "D:\R" becomes "D:\R;C:\A;C:\B".
                    pathList.Insert(0, addition);
                    changed = true;
                }
            }
            else
            {
                // Every exact copy of the entry is removed, not just the first.
                changed = pathList.RemoveAll(s => s == addition) > 0;
            }

            // The variable is written back only when the list changed.
            if (changed)
            {
                path = string.Join(Path.PathSeparator.ToString(), pathList);
                Environment.SetEnvironmentVariable("Path", path, EnvironmentVariableTarget.Machine);
            }

            return true;
        }

        private bool UpdateOculusBase(bool add)
        {
            // Passing null on uninstall deletes the machine variable.
            Environment.SetEnvironmentVariable("OculusBase", add ? _session.InstallPath : null, EnvironmentVariableTarget.Machine);
            return true;
        }
    }
}
