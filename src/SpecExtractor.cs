/*
 * Builds an AzureConfigSpec from a directory that holds one service definition and any number of
 * per-environment configuration files. Extract loads the documents, and SpecFromDocs runs them
 * through a fixed pipeline. ProcessCscfgs turns each cscfg into an EnvData of instance counts,
 * settings and certificates per role. MergeRoles regroups each environment's settings and
 * certificates under comma-joined lists of the roles that share the exact same entry. MergeEnvs
 * orders environments by name, chains each to the one before it, and records only values that
 * differ from that predecessor. EnvData lists are the only state passed between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace SELVARIX.AzureConfig.Tasks
{
    public class SpecExtractor
    {
        /// <summary>
        /// Captures the environment segment from names such as ServiceConfiguration.Cloud.cscfg,
        /// giving Cloud; the pattern is unanchored and is matched against the full path returned by
        /// Directory.GetFiles.
        /// </summary>
        static readonly Regex _CscfgNamePat = new Regex(@"ServiceConfiguration\.(?<env>[^.]+)\.cscfg");

        #region Top-level

        /// <summary>
        /// Throws ArgumentException when the directory is null, empty or absent, or when it lacks
        /// the file named by FileGenerator.CsdefName; cscfg files are not required here, and with
        /// none the spec has no environments.
        /// </summary>
        public AzureConfigSpec Extract(string configDir)
        {
            if (string.IsNullOrEmpty(configDir) || !Directory.Exists(configDir))
                throw new ArgumentException(configDir + " does not exist");

            var csdefFile = Path.Combine(configDir, FileGenerator.CsdefName);
            if (!File.Exists(csdefFile))
                throw new ArgumentException(csdefFile + " does not exist");

            var csdef = XDocument.Load(csdefFile);

            var cscfgs = GetCscfgsInDir(configDir);

            return SpecFromDocs(csdef, cscfgs);
        }

        public AzureConfigSpec SpecFromDocs(XDocument csdef, IDictionary<string, XDocument> cscfgsByEnvname)
        {
            var csdefData = ProcessCsdef(csdef);
            var envs = ProcessCscfgs(cscfgsByEnvname);
            envs = MergeRoles(envs);
            return MergeEnvs(envs);
        }
        #endregion

        #region File-parsing functions
        /// <summary>
        /// Get all role names in the service, along with all setting key names for each role.
        /// </summary>
        /// <param name="csdefDoc">The service definition XML document.</param>
        IDictionary<string, ISet<string>> ProcessCsdef(XDocument csdefDoc)
        {
            var retval = new Dictionary<string, ISet<string>>();

            var rootNS = FileGenerator.GetRootNamespace(csdefDoc);

            // Role elements are found anywhere in the document, not only directly under the root,
            // and must carry the root element's namespace to match.
            var roles = from e in csdefDoc.Descendants()
                                  where e.Name == (rootNS + "WebRole") || e.Name == (rootNS + "WorkerRole")
                                  select e;

            foreach (var role in roles)
            {
                var name = role.Attribute("name").Value;
                var keys = new HashSet<string>();
                // A repeated role name replaces the earlier entry instead of merging its keys.
                retval[name] = keys;

                var settings = role.Element(rootNS + "ConfigurationSettings")
                                    .Elements(rootNS + "Setting");
                foreach (var setting in settings)
                {
                        var key = setting.Attribute("name").Value;
                        keys.Add(key);
                }
            }

            return retval;
        }

        /// <summary>
        /// Get all env-specific cscfgs in the given directory, keyed by environment name.
        /// </summary>
        /// <param name="cscfgsDir">The directory to search for cscfg files.</param>
        IDictionary<string, XDocument> GetCscfgsInDir(string cscfgsDir)
        {
            var retval = new Dictionary<string, XDocument>();

            var cscfgs = Directory.GetFiles(cscfgsDir, "*.cscfg");
            foreach (var cscfg in cscfgs)
            {
                // A file that does not fit the pattern yields an empty group value and falls back
                // to the default environment name, so several such files, including a plain
                // ServiceConfiguration.cscfg, share one key and the last one enumerated wins.
                var envname = _CscfgNamePat.Match(cscfg).Groups["env"].Value;
                envname = string.IsNullOrEmpty(envname) ? FileGenerator.DefaultEnvName : envname;

                retval[envname] = XDocument.Load(cscfg);
            }

            return retval;
        }

        /// <summary>
        /// Per-environment data keyed by role name as read from a cscfg; after MergeRoles the
        /// settings and certificate dictionaries are keyed by comma-joined role lists instead.
        /// </summary>
        class EnvData
        {
            public string Name { get; set; }

            public Dictionary<string, int> InstancesByRole { get; set; }

            public Dictionary<string, Dictionary<string, string>> SettingsByRole { get; set; }

            /// <summary>
            /// Maps certificate name to a tuple of thumbprint and thumbprint algorithm.
            /// </summary>
            public Dictionary<string, Dictionary<string, Tuple<string, string>>> CertsByRole { get; set; }

            public EnvData()
            {
                InstancesByRole = new Dictionary<string, int>();
                SettingsByRole = new Dictionary<string, Dictionary<string, string>>();
                CertsByRole = new Dictionary<string, Dictionary<string, Tuple<string, string>>>();
            }
        }

        List<EnvData> ProcessCscfgs(IDictionary<string, XDocument> cscfgs)
        {
            var envs = new List<EnvData>();

            foreach (var pair in cscfgs)
            {
                var envName = pair.Key;
                var envData = new EnvData { Name = envName };
                envs.Add(envData);

                var cscfgDoc = pair.Value;
                var rootNS = FileGenerator.GetRootNamespace(cscfgDoc);

                //collect all roles
                var roles = from e in cscfgDoc.Descendants()
                            where e.Name == (rootNS + "Role")
                            select e;

                foreach (var role in roles)
                {
                    var roleName = role.Attribute("name").Value;
                    envData.SettingsByRole[roleName] = new Dictionary<string, string>();
                    envData.CertsByRole[roleName] = new Dictionary<string, Tuple<string, string>>();
                    // int.Parse throws FormatException if the count is not an integer; a count of
                    // zero is kept here and only filtered out of the roles in MergeEnvs.
                    envData.InstancesByRole[roleName] = int.Parse(role.Element(rootNS + "Instances").Attribute("count").Value);

                    var cfgsettings = role.Element(rootNS + "ConfigurationSettings")
                                                .Elements(rootNS + "Setting");
                    foreach (var cfgsetting in cfgsettings)
                    {
                        var name = cfgsetting.Attribute("name").Value;
                        var value = cfgsetting.Attribute("value").Value;
                        // A setting name repeated within one role keeps the last value.
                        envData.SettingsByRole[roleName][name] = value;
                    }

                    XElement cfgcerts = role.Element(rootNS + "Certificates");
                    if (cfgcerts != null)
                    {
                        var certs = cfgcerts.Elements(rootNS + "Certificate");
                        foreach (var cert in certs)
                        {
                            var name = cert.Attribute("name").Value;
                            var thumbprint = cert.Attribute("thumbprint").Value;
                            var thumbprintAlgoAttr = cert.Attribute("thumbprintAlgorithm");
                            // When the thumbprintAlgorithm attribute is absent the algorithm is
                            // recorded as sha1, so an explicit sha1 and an omitted attribute
                            // compare equal in the later merge steps.
                            envData.CertsByRole[roleName][name] = Tuple.Create(thumbprint, thumbprintAlgoAttr == null ? "sha1" : thumbprintAlgoAttr.Value);
                        }
                    }
                }
            }

            return envs;
        }
        #endregion

        #region Tie-up functions
        /// <summary>
        /// Regroups each environment so a setting or certificate with identical values in several
        /// roles is stored once under a key listing those roles. For example, if Web has Conn=x and
        /// Debug=true and Worker has Conn=x, the result is "Web, Worker" mapped to Conn=x and "Web"
        /// mapped to Debug=true. Roles whose values differ for a name stay under separate keys.
        /// </summary>
        List<EnvData> MergeRoles(List<EnvData> envs)
        {
            var newEnvs = new List<EnvData>();

            foreach (var env in envs)
            {
                // The instance-count dictionary is shared with the input EnvData, not rebuilt,
                // because instances stay keyed by single role names.
                var newEnv = new EnvData { Name = env.Name, InstancesByRole = env.InstancesByRole };

                //isolate (setting key, setting value) pairs and find roles that use it
                var settingMap = new Dictionary<Tuple<string, string>, List<string>>();
                foreach (var rolePair in env.SettingsByRole)
                {
                    var role = rolePair.Key;
                    foreach (var setting in rolePair.Value)
                    {
                        // The key is the setting name and value together, so the same name with
                        // different values in different roles produces separate groups.
                        Tuple<string, string> key = Tuple.Create(setting.Key, setting.Value);
                        List<string> rolesWithSetting;
                        if (!settingMap.TryGetValue(key, out rolesWithSetting))
                        {
                            rolesWithSetting = new List<string>();
                            settingMap[key] = rolesWithSetting;
                        }
                        rolesWithSetting.Add(role);
                    }
                }

                //sort roles correctly and put them into their rightful spot
                var newSettings = new Dictionary<string, Dictionary<string, string>>();
                foreach (var pair in settingMap)
                {
                    // Role names are joined in the order they were added, which follows the
                    // enumeration of SettingsByRole; no sorting happens, but since every list is
                    // built in that same role order, the same set of roles gives the same key
                    // within one environment. SpecProcessor splits these keys on commas and trims
                    // them to recover the names.
                    var roleKey = string.Join(", ", pair.Value);
                    Dictionary<string, string> settingsIncluded;
                    if (!newSettings.TryGetValue(roleKey, out settingsIncluded))
                    {
                        settingsIncluded = new Dictionary<string, string>();
                        newSettings[roleKey] = settingsIncluded;
                    }
                    settingsIncluded[pair.Key.Item1] = pair.Key.Item2;
                }
                newEnv.SettingsByRole = newSettings;

                //same thing for certs
                var certMap = new Dictionary<Tuple<string, string, string>, List<string>>();
                foreach (var rolePair in env.CertsByRole)
                {
                    var role = rolePair.Key;
                    foreach (var cert in rolePair.Value)
                    {
                        // Certificates are grouped by name, thumbprint and algorithm together, so
                        // a difference in algorithm alone keeps roles in separate groups.
                        var key = Tuple.Create(cert.Key, cert.Value.Item1, cert.Value.Item2);
                        List<string> rolesWithCert;
                        if (!certMap.TryGetValue(key, out rolesWithCert))
                        {
                            rolesWithCert = new List<string>();
                            certMap[key] = rolesWithCert;
                        }
                        rolesWithCert.Add(role);
                    }
                }

                var newCerts = new Dictionary<string, Dictionary<string, Tuple<string, string>>>();
                foreach (var pair in certMap)
                {
                    var roleKey = string.Join(", ", pair.Value);
                    Dictionary<string, Tuple<string, string>> certsIncluded;
                    if (!newCerts.TryGetValue(roleKey, out certsIncluded))
                    {
                        certsIncluded = new Dictionary<string, Tuple<string, string>>();
                        newCerts[roleKey] = certsIncluded;
                    }
                    certsIncluded[pair.Key.Item1] = Tuple.Create(pair.Key.Item2, pair.Key.Item3);
                }
                newEnv.CertsByRole = newCerts;

                newEnvs.Add(newEnv);
            }

            return newEnvs;
        }

        /// <summary>
        /// Environments are processed in name order, and each one's Parent is the name of the
        /// environment just before it; the first gets an empty parent. For example, with Cloud
        /// holding Web: Conn=x and Local holding Web: Conn=x, Debug=y, Local becomes a child of
        /// Cloud and records only Debug=y.
        /// </summary>
        AzureConfigSpec MergeEnvs(List<EnvData> envs)
        {
            var spec = new AzureConfigSpec();

            var parentEnv = string.Empty;
            Dictionary<string, Dictionary<string, string>> parentSettings = null;
            Dictionary<string, Dictionary<string, Tuple<string, string>>> parentCerts = null;

            foreach (var env in envs.OrderBy(x => x.Name))
            {
                var envSpec = new EnvironmentSpec { ProfileName = env.Name };

                spec.Environments[env.Name] = envSpec;

                foreach (var pair in env.InstancesByRole)
                {
                    // Only add set up roles.
                    if (pair.Value > 0)
                        envSpec.Roles[pair.Key] = new RoleSpec { Instances = pair.Value };
                }

                //if we have parent, set up link and only record deltas
                envSpec.Parent = parentEnv;

                // Each role group gets a dictionary even when nothing in it differs, so every
                // group key of the environment appears in ConfigSettings.
                foreach (var pair in env.SettingsByRole)
                {
                    var newValues = new Dictionary<string, string>();
                    envSpec.ConfigSettings[pair.Key] = newValues;
                    foreach (var setting in pair.Value)
                    {
                        // A value is skipped only when the predecessor has the same role-group
                        // key, the same name and an equal value; if the role grouping changes
                        // between environments, all values of that group are recorded again.
                        if (parentSettings != null &&
                            parentSettings.ContainsKey(pair.Key) &&
                            parentSettings[pair.Key].ContainsKey(setting.Key) &&
                            parentSettings[pair.Key][setting.Key] == setting.Value)
                            continue;

                        newValues[setting.Key] = setting.Value;
                    }
                }

                foreach (var pair in env.CertsByRole)
                {
                    var newCerts = new Dictionary<string, CertSpec>();
                    envSpec.Certificates[pair.Key] = newCerts;
                    foreach (var cert in pair.Value)
                    {
                        // Tuple.Equals compares thumbprint and algorithm by value.
                        if (parentCerts != null &&
                            parentCerts.ContainsKey(pair.Key) &&
                            parentCerts[pair.Key].ContainsKey(cert.Key) &&
                            parentCerts[pair.Key][cert.Key].Equals(cert.Value))
                            continue;

                        newCerts[cert.Key] = new CertSpec { Thumbprint = cert.Value.Item1, ThumbprintAlgorithm = cert.Value.Item2 };
                    }
                }

                // The full merged data, not the delta just recorded, becomes the comparison base
                // for the next environment.
                parentEnv = env.Name;
                parentSettings = env.SettingsByRole;
                parentCerts = env.CertsByRole;
            }

            return spec;
        }

        bool SameCert(CertSpec lhs, Tuple<string, string> rhs)
        {
            return lhs.Thumbprint == rhs.Item1 && lhs.ThumbprintAlgorithm == rhs.Item2;
        }
        #endregion
    }
}
