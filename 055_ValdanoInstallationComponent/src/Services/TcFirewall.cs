/*
 * Creates, removes, backs up and restores Windows Firewall rules through the firewall COM objects.
 * Each public method gets a fresh policy object, and logs and returns early when none is available
 * on systems older than Vista. Rules are matched by their Name. Because several rules may share
 * one name, removal, backup and restore loop until no rule with the old name remains. BackupRule
 * and RestoreRule work as a pair: the name returned by the first is passed to the second to give
 * the rule its name back.
 */
using System;
using System.Linq;
using CompatibilityHelpers;
using NetFwTypeLib;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Services
{
    public class TcFirewall : TiFirewall
    {
        public void OpenPort(TiLogger logger, string name, string numbers, string description)
        {
            var mgr = CreateINetPolicyInstance();

            // Skip on windows xp
            if (mgr == null && !TcOperatingSystem.IsWindowsVistaOrGreater())
            {
                logger.Info("Cannot create firewall rule for ports '" + numbers + "'. Function is not supported on Windows XP");
                return;
            }
            logger.Info("Creating firewall rule '{0}' for ports '{1}'", name, numbers);
            var open = (INetFwRule)Activator.CreateInstance(GetTypeFromProgID("HNetCfg.FWRule"));

            open.Name = name;
            open.Protocol = 6; // TCP
            open.LocalPorts = numbers;
            open.Description = description;
            open.Enabled = true;
            // All bits are set, which covers every firewall profile (domain, private and public).
            open.Profiles = int.MaxValue;
            open.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

            // Nothing reaches the firewall until the configured rule object is added to the
            // policy's rules.
            mgr.Rules.Add(open);
        }

        public void AuthorizeApplication(TiLogger logger, string name, string path, string description)
        {
            var mgr = CreateINetPolicyInstance();

            // Skip on windows xp
            if (mgr == null && !TcOperatingSystem.IsWindowsVistaOrGreater())
            {
                logger.Info("Cannot create firewall rule for application '" + path + "'. Function is not supported on Windows XP");
                return;
            }
            logger.Info("Creating firewall rule '{0}' for application '{1}'", name, path);
            // This rule is scoped by ApplicationName only; protocol and ports keep the rule
            // object's defaults.
            var authorize = (INetFwRule)Activator.CreateInstance(GetTypeFromProgID("HNetCfg.FWRule"));

            authorize.Name = name;
            authorize.ApplicationName = path;
            authorize.Description = description;
            authorize.Enabled = true;
            authorize.Profiles = int.MaxValue;
            authorize.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

            mgr.Rules.Add(authorize);
        }

        public void RemoveServiceOrApplicationOrPort(TiLogger logger, string name)
        {
            var mgr = CreateINetPolicyInstance();

            // Skip on windows xp
            if (mgr == null && !TcOperatingSystem.IsWindowsVistaOrGreater())
            {
                logger.Info("Cannot remove firewall rule '" + name + "'. Function is not supported on Windows XP");
                return;
            }

            // Any scans all rules and compares names exactly, with case sensitivity.
            if (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == name))
            {
                logger.Info("Remove firewall rule(s) {0}", name);
                do
                {
                    // Remove is called repeatedly because several rules can carry the same name;
                    // the loop ends once a scan finds none.
                    mgr.Rules.Remove(name);
                } while (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == name));
            }
            else
            {
                logger.Info("Firewall rule '{0}' is already removed.", name);
            }
        }

        public void BackupRule(TiLogger logger, string name, out string backupedName)
        {
            // Stays empty if no rule with that name exists or the early return is taken.
            backupedName = "";

            var mgr = CreateINetPolicyInstance();

            // Skip on windows xp
            if (mgr == null && !TcOperatingSystem.IsWindowsVistaOrGreater())
            {
                logger.Info("Cannot backup firewall rule '" + name + "'. Function is not supported on Windows XP");
                return;
            }

            if (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == name))
            {
                logger.Info("Backup firewall rule(s) {0}", name);
                string backupedNameCandidate;
                var rnd = new Random();
                do
                {
                    // Random suffixes are drawn until one does not clash with an existing rule,
                    // e.g. "Web_backup_123456789".
                    backupedNameCandidate = $"{name}_backup_{rnd.Next()}";
                } while (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == backupedNameCandidate));

                backupedName = backupedNameCandidate;

                do
                {
                    // Item returns one rule with that name, and renaming it takes it out of the
                    // next scan, so every same-named rule ends up under the one backup name.
                    mgr.Rules.Item(name)
                        .Name = backupedName;
                } while (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == name));
            }
        }

        public void RestoreRule(TiLogger logger, string backupedName, string name)
        {
            var mgr = CreateINetPolicyInstance();

            // Skip on windows xp
            if (mgr == null && !TcOperatingSystem.IsWindowsVistaOrGreater())
            {
                logger.Info("Cannot restore firewall rule '" + name + "'. Function is not supported on Windows XP");
                return;
            }

            if (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == backupedName))
            {
                logger.Info("Restore firewall rule(s) {0}", backupedName);
                do
                {
                    // Every rule carrying the backup name gets the original name back, one rule
                    // per pass.
                    mgr.Rules.Item(backupedName)
                        .Name = name;
                } while (mgr.Rules.Cast<INetFwRule>().Any(rule => rule.Name == backupedName));
            }
        }

        private INetFwPolicy2 CreateINetPolicyInstance()
        {
            // A new policy instance is created on every call; nothing is cached between methods.
            return (INetFwPolicy2)Activator.CreateInstance(GetTypeFromProgID("HNetCfg.FwPolicy2"));
        }

        // Only Windows creates COM classes by ProgID; elsewhere the type library's stand-in holds a class of that name.
        private static Type GetTypeFromProgID(string progID) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? Type.GetTypeFromProgID(progID) : Type.GetType(progID + ", Interop.NetFwTypeLib", true);
    }
}
