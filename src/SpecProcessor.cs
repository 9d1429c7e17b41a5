/*
 * Turns an AzureConfigSpec into an AzureConfig by resolving each environment and its parent chain,
 * attaching instance counts, settings and certificates to per-role objects, then filling in
 * missing settings across environments. ProcessEnv fills the shared roles and envs dictionaries,
 * memoised by environment name, and Process then widens each role's setting keys, adds missing
 * ones and drops environments that emit nothing.
 */
using System.Linq;
using System.Collections.Generic;

namespace SELVARIX.AzureConfig.Tasks
{
    public class SpecProcessor
    {
        public AzureConfig Process(AzureConfigSpec spec)
        {
            var roles = new Dictionary<string, AzureRoleDetails>();
            var envs = new Dictionary<string, AzureEnvironment>();

            foreach (var pair in spec.Environments)
            {
                ProcessEnv(pair.Key, spec, roles, envs);
            }

            //for (envs), all roles will be evaluated by now.
            //however each role will have config settings that are defined by the csdef, but
            //not present in the cscfg. this problem exists across all envs so iterate over (envs[x].Roles).
            //Also, for every role, determine which settings need to be filled in from default/custom
            //and then ensure those exist in all config files for that role.
            foreach (var roleAcrossEnvs in from r in envs.Values.SelectMany(e => e.Roles.Values) group r by r.RoleName)
            {
                var currentSettings = roleAcrossEnvs.SelectMany(x => x.ConfigSettings.Settings.Keys);
                // For each role name, every setting key seen in any environment is unioned into
                // that role's ConfigurationSettingKeys, so AddMissing below can supply those keys
                // in every environment.
                roleAcrossEnvs.ToList().ForEach(x => x.Details.ConfigurationSettingKeys.UnionWith(currentSettings));
            }
            foreach (var role in envs.Values.SelectMany(e => e.Roles.Values))
            {
                role.ConfigSettings.AddMissing(role.Details.ConfigurationSettingKeys);
            }

            //Skip environments which will not emit role environments
            envs = envs.Where(e => e.Value.Roles.Any(x => x.Value.Instances > 0) && !string.IsNullOrEmpty(e.Value.EnvName)).ToDictionary(x => x.Value.EnvName, x => x.Value);

            // By here envs is re-keyed by EnvName and holds only environments with a non-empty
            // EnvName and a role with positive instances, while roles still holds every role seen
            // anywhere.
            return new AzureConfig(spec.Name, roles, envs);
        }

        /// <summary>
        /// When Parent is set, the parent is built first by recursion and passed to
        /// AzureEnvironment.FromParent; a repeat request for an environment already in envs returns
        /// the stored one, so a shared parent is built once.
        /// </summary>
        private AzureEnvironment ProcessEnv(string envName, AzureConfigSpec spec, Dictionary<string, AzureRoleDetails> roles, Dictionary<string, AzureEnvironment> envs)
        {
            AzureEnvironment env;
            if (envs.TryGetValue(envName, out env))
                return env;

            var curSpec = spec.Environments.Single(s => s.Key == envName).Value;

            // The new environment enters envs only after its generator returns, which is after the
            // parent has been resolved.
            env = string.IsNullOrEmpty(curSpec.Parent) ? Ensure(envs, envName, n => new AzureEnvironment(curSpec.ProfileName)) : Ensure(envs, envName, n => AzureEnvironment.FromParent(curSpec.ProfileName, ProcessEnv(curSpec.Parent, spec, roles, envs)));
            if (curSpec.Roles != null)
            {
                foreach (var roleKV in curSpec.Roles)
                {
                    var role = Ensure(roles, roleKV.Key, n => new AzureRoleDetails(n));
                    var envRole = Ensure(env.Roles, roleKV.Key, n => new AzureRoleEnvironmentDetails(role));
                    envRole.Instances = roleKV.Value.Instances;
                }
            }

            foreach (var cfgKV in curSpec.ConfigSettings)
            {
                // Keys such as "Web, Worker" from SpecExtractor.MergeRoles are split back into
                // trimmed single role names, so each listed role receives the whole group's
                // settings.
                var roleNames = cfgKV.Key.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
                foreach (var roleName in roleNames)
                {
                    var role = Ensure(roles, roleName, n => new AzureRoleDetails(n));
                    var envRole = Ensure(env.Roles, roleName, n => new AzureRoleEnvironmentDetails(role));
                    envRole.ConfigSettings.AddSettings(cfgKV.Value);
                }
            }

            foreach (var certKV in curSpec.Certificates)
            {
                var roleNames = certKV.Key.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
                foreach (var roleName in roleNames)
                {
                    var role = Ensure(roles, roleName, n => new AzureRoleDetails(n));
                    var envRole = Ensure(env.Roles, roleName, n => new AzureRoleEnvironmentDetails(role));
                    foreach (var certSpecKV in certKV.Value)
                    {
                        envRole.Certificates[certSpecKV.Key] = new AzureCertificate { Thumbprint = certSpecKV.Value.Thumbprint, ThumbprintAlgorithm = certSpecKV.Value.ThumbprintAlgorithm };
                    }
                }
            }

            return env;
        }

        /// <summary>
        /// Get-or-add helper: genNew receives the key and runs only when the key is absent, and its
        /// result is stored before being returned.
        /// </summary>
        static T Ensure<T>(IDictionary<string, T> dict, string key, System.Func<string, T> genNew)
        {
            T val;
            if (!dict.TryGetValue(key, out val))
            {
                val = genNew(key);
                dict[key] = val;
            }

            return val;
        }
    }
}
