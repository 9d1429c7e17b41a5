/*
 * Runs as an MSBuild task that reads a JSON spec, turns it into per-environment role data, and
 * rewrites Azure Cloud Service definition and configuration XML from it. Execute resolves and
 * checks the paths, deserializes the spec, passes it to SpecProcessor, then hands the result to
 * FileGenerator. FileGenerator first writes a ServiceDefinition.csdef with each role's setting
 * names declared. It then writes one cscfg per environment, each built from a fresh load of the
 * base ServiceConfiguration.cscfg with instance counts, setting values and certificates filled in.
 * All XML lookups use the default namespace declared on each document's root.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SELVARIX.AzureConfig.Tasks
{
    /// <summary>
    /// Alter the CSDEF and CSCFG files for Azure Cloud Service deployments
    /// to get them into a state where Azure Config Transforms can be applied
    /// to generate deployable packages. Without this, slot specific configurations
    /// for development, testing & production cannot be transformed by VSTS releases
    /// but instead require manual effort to manage. Also sometimes interdependencies
    /// between configurations and resources lead to deployment complexities that
    /// are only discovered at deployment time necessitating cat & mouse chases to
    /// get all of the pre-reqs in place to make a deployable package.
    /// </summary>
    public class AzureConfigGen : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Optional relative or absolute path to a JSON file that declares a AzureConfig object.
        /// If this isn't specified, we will pick up the only .json file in the ConfigurationDirectory
        /// </summary>        
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// Optional base path to find input configuration files from by conjuction with names of various
        /// element names and to serve as the default output directory if no explicit directory is provided.
        /// </summary>        
        public string ConfigurationDirectory { get; set; }


        /// <summary>
        /// Optional directory to output modified .csdef and .cscfg files that will be transformable in an MSBuild
        /// step as part of a standard Azure Cloud Service Solution compilation. This directory must exist.
        /// </summary>
        public string OutputDirectory { get; set; }

        /// <summary>
        /// Returns true once both kinds of file are written; every bad input is reported by
        /// throwing an exception, never by returning false.
        /// </summary>
        public override bool Execute()
        {
            // ConfigurationFile is required, so a null or empty value throws before any path is
            // resolved.
            if (string.IsNullOrEmpty(ConfigurationFile))
                throw new ArgumentNullException("Must specify ConfigurationFile");
            if (!string.IsNullOrEmpty(OutputDirectory) && !Directory.Exists(OutputDirectory))
                throw new ArgumentException(OutputDirectory + " output directory must exist if specified");
            // A null OutputDirectory falls back to ConfigurationDirectory; that happens after the
            // existence check above, so the fallback folder is only checked by the
            // ConfigurationDirectory test below and again inside FileGenerator.
            OutputDirectory = OutputDirectory ?? ConfigurationDirectory;
            // Without a ConfigurationDirectory, ConfigurationFile is used as given, and a relative
            // path is resolved against the process working directory.
            if (!string.IsNullOrEmpty(ConfigurationDirectory))
            {
                if (!Directory.Exists(ConfigurationDirectory))
                    throw new ArgumentException(ConfigurationDirectory + " must exist.");
                if (!Path.IsPathRooted(ConfigurationFile))
                    ConfigurationFile = Path.Combine(ConfigurationDirectory, ConfigurationFile); //Rebase off Config Dir
            }
            if (!File.Exists(ConfigurationFile))
                throw new ArgumentException(ConfigurationFile + " does not exist");
            AzureConfigSpec fileSpec;
            // Any read or JSON error is rethrown with the file name in the message and the
            // original exception kept as the inner exception.
            try
            {
                fileSpec = JsonConvert.DeserializeObject<AzureConfigSpec>(File.ReadAllText(ConfigurationFile));
            }
            catch (Exception e)
            {
                throw new ArgumentException("Failed to parse " + ConfigurationFile, e); //Be more user friendly with exceptions
            }
            var roleEnvInfo = new SpecProcessor().Process(fileSpec);

            // The csdef is written before the cscfgs, and both read their templates from
            // ConfigurationDirectory; a null ConfigurationDirectory therefore makes the first call
            // throw, since Directory.Exists is false for null.
            var fileGenerator = new FileGenerator();
            fileGenerator.AlterCsdef(roleEnvInfo, ConfigurationDirectory, OutputDirectory);
            fileGenerator.AlterCscfgs(roleEnvInfo, ConfigurationDirectory, OutputDirectory);
            return true;
        }
    }

    /// <summary>
    /// Spec Classes for Json Deserialization
    /// </summary>
    public class EnvironmentSpec
    {
        /// <summary>
        /// Starts every collection empty so a spec whose JSON omits Roles, ConfigSettings or
        /// Certificates still yields non-null dictionaries.
        /// </summary>
        public EnvironmentSpec()
        {
            this.Roles = new Dictionary<string, RoleSpec>();
            this.ConfigSettings = new Dictionary<string, Dictionary<string, string>>();
            this.Certificates = new Dictionary<string, Dictionary<string, CertSpec>>();
        }
        public string Parent { get; set; }
        public string ProfileName { get; set; }

        public Dictionary<string, RoleSpec> Roles { get; set; }
        public Dictionary<string, Dictionary<string, string>> ConfigSettings { get; set; }
        public Dictionary<string, Dictionary<string, CertSpec>> Certificates { get; set; }                
    }

    public class CertSpec
    {
        public CertSpec()
        {
            // Kept when the JSON gives no ThumbprintAlgorithm for a certificate.
            this.ThumbprintAlgorithm = "sha1";
        }
        public string Thumbprint { get; set; }
        public string ThumbprintAlgorithm { get; set; }
    }


    /// <summary>
    /// Edits the loaded service XML in memory and saves it indented; a role that is named in the
    /// config but not found in the XML stops processing with an exception, while missing child
    /// sections are created with a trace warning.
    /// </summary>
    public class FileGenerator
    {
        public const string DefaultEnvName = "__DEFAULT__";
        public const string CsdefName = "ServiceDefinition.csdef";
        /// <summary>
        /// The placeholder takes either nothing or an environment name followed by a dot, so the
        /// unfilled form is ServiceConfiguration.cscfg.
        /// </summary>
        public const string CscfgNameFmt = "ServiceConfiguration.{0}cscfg";

        /// <summary>
        /// Loads ServiceDefinition.csdef from csdefPath, declares each role's setting keys under
        /// its ConfigurationSettings element, and saves under the same file name in outPath, which
        /// is csdefPath when null.
        /// </summary>
        public void AlterCsdef(AzureConfig config, string csdefPath, string outPath = null)
        {
            if (!Directory.Exists(csdefPath))
                throw new ArgumentException(csdefPath + " must exist");

            outPath = outPath ?? csdefPath;
            if (!Directory.Exists(outPath))
                throw new ArgumentException(outPath + " must exist");

            var doc = System.Xml.Linq.XDocument.Load(Path.Combine(csdefPath, CsdefName));
            var ns = GetRootNamespace(doc);

            foreach (var role in config.Roles)
            {
                var roleName = role.Value.RoleName;
                // Takes the first element anywhere in the document whose name attribute equals the
                // role name, not only role elements.
                var xRole = doc.Descendants().Where(e => (string)e.Attribute("name") == roleName).FirstOrDefault();
                if (xRole == null)
                    throw new ArgumentException("Unable to find role " + roleName);
                var xCfgSet = xRole.Element(ns + "ConfigurationSettings");

                if (xCfgSet == null)
                {
                    Trace.TraceWarning("Adding ConfigurationSettings node for {0}", roleName);
                    xCfgSet = new System.Xml.Linq.XElement(ns + "ConfigurationSettings");
                    xRole.Add(xCfgSet);
                }                
                // Keys are added in sorted order; with no value passed, existing declarations stay
                // as they are and only absent names gain a name-only Setting.
                foreach (var name in role.Value.ConfigurationSettingKeys.OrderBy(x=>x))
                {
                    AddOrUpdateSetting(xCfgSet, ns, name);   
                }
            }
            var xmlWriterSettings = new System.Xml.XmlWriterSettings() { Indent = true };
            using (var writer = System.Xml.XmlWriter.Create(Path.Combine(outPath, CsdefName), xmlWriterSettings))
            {
                doc.WriteTo(writer);
            }
        }

        /// <summary>
        /// Produces one cscfg per environment; each iteration reloads the base
        /// ServiceConfiguration.cscfg from cscfgPath, so edits made for one environment never carry
        /// into the next document in memory.
        /// </summary>
        public void AlterCscfgs(AzureConfig config, string cscfgPath, string outPath = null)
        {
            if (!Directory.Exists(cscfgPath))
                throw new ArgumentException(cscfgPath + " must exist");

            outPath = outPath ?? cscfgPath;
            if (!Directory.Exists(outPath))
                throw new ArgumentException(outPath + " must exist");

            foreach (var kvp in config.Environments)
            {
                var envName = kvp.Value.EnvName;

                var doc = System.Xml.Linq.XDocument.Load(Path.Combine(cscfgPath, string.Format(CscfgNameFmt, "")));
                var ns = GetRootNamespace(doc);

                foreach (var role in kvp.Value.Roles)
                {
                    var roleName = role.Value.RoleName;
                    var xRole = doc.Descendants().Where(e => (string)e.Attribute("name") == roleName).FirstOrDefault();
                    if (xRole == null)
                        throw new ArgumentException("Unable to find role " + roleName);
                    var xInstances = xRole.Element(ns + "Instances");
                    if (xInstances == null)
                    {
                        Trace.TraceWarning("Adding Instances node for {0}", roleName);
                        xInstances = new System.Xml.Linq.XElement(ns + "Instances");
                        // Placed as the first child of the role rather than appended after the
                        // other children.
                        xRole.AddFirst(xInstances);
                    }
                    // The count attribute is created or overwritten with the role's instance
                    // number, e.g. Instances 3 yields count="3".
                    var xCount = xInstances.Attribute("count");
                    if (xCount == null)
                    {
                        xCount = new System.Xml.Linq.XAttribute("count", role.Value.Instances);
                        xInstances.Add(xCount);
                    }
                    else
                    {
                        xCount.Value = role.Value.Instances.ToString();
                    }

                    var xCfgSet = xRole.Element(ns + "ConfigurationSettings");

                    if (xCfgSet == null)
                    {
                        Trace.TraceWarning("Adding ConfigurationSettings node for {0}", roleName);
                        xCfgSet = new System.Xml.Linq.XElement(ns + "ConfigurationSettings");
                        xRole.Add(xCfgSet);
                    }
          
                    // Settings with values are written first, then settings that have no value are
                    // written with an empty value, each group in key order; writing string.Empty
                    // replaces any value the template already had.
                    foreach (var setting in role.Value.ConfigSettings.Settings.OrderBy(x=>x.Key))
                    {
                        AddOrUpdateSetting(xCfgSet, ns, setting.Key, setting.Value);
                    }
                    foreach (string setting in role.Value.ConfigSettings.MissingSettings.OrderBy(x => x))
                    {
                        AddOrUpdateSetting(xCfgSet, ns, setting, string.Empty);
                    }
                                        
                    var xCerts = xRole.Element(ns + "Certificates");
                    if (xCerts == null)
                    {
                        Trace.TraceWarning("Adding Certificates node for {0}", roleName);
                        xCerts = new System.Xml.Linq.XElement(ns + "Certificates");
                        xRole.Add(xCerts);
                    }
                    // Certificates are written in dictionary enumeration order, unlike settings,
                    // which are sorted.
                    foreach (var cert in role.Value.Certificates)
                    {
                        AddOrUpdateCert(xCerts, ns, cert.Key, cert.Value.Thumbprint, cert.Value.ThumbprintAlgorithm);
                    }
                    
                }
               

                // The default environment is written to the base name, e.g. "__DEFAULT__" gives
                // ServiceConfiguration.cscfg while "Test" gives ServiceConfiguration.Test.cscfg.
                var envSpecificCscfgName = string.Format(CscfgNameFmt, envName == DefaultEnvName ? "" : envName + ".");
                var xmlWriterSettings = new System.Xml.XmlWriterSettings() { Indent = true };
                using (var writer = System.Xml.XmlWriter.Create(Path.Combine(outPath, envSpecificCscfgName), xmlWriterSettings))
                {
                    doc.WriteTo(writer);
                }   
            }
        }


        /// <summary>
        /// Groups the root's namespace declarations by prefix, with the unprefixed xmlns keyed as
        /// the empty string, and returns the default namespace. A root with no default xmlns makes
        /// the lookup throw KeyNotFoundException, and prefixed entries are collected but not used.
        /// </summary>
        public static System.Xml.Linq.XNamespace GetRootNamespace(System.Xml.Linq.XDocument doc)
        {
            var map = doc.Root.Attributes().Where(x => x.IsNamespaceDeclaration)
                .GroupBy(x => x.Name.Namespace == System.Xml.Linq.XNamespace.None ? string.Empty : x.Name.LocalName)
                 .ToDictionary(x => x.Key, x => x.First());

            return map[""].Value;
        }

        /// <summary>
        /// A null value is the csdef form: add a name-only Setting when absent and leave any
        /// existing one alone. A non-null value adds a Setting with name and value, or overwrites
        /// the value of an existing one, which must already carry a value attribute or the call
        /// throws.
        /// </summary>
        void AddOrUpdateSetting(System.Xml.Linq.XElement settingsElt, System.Xml.Linq.XNamespace ns, string name, string value = null)
        {
            var xEnvSetting = settingsElt.Elements().Where(e => (string)e.Attribute("name") == name).FirstOrDefault();
            if (value == null)
            {
                if (xEnvSetting == null)
                    settingsElt.Add(new System.Xml.Linq.XElement(ns + "Setting", new System.Xml.Linq.XAttribute("name", name)));
            }
            else
            {
                if (xEnvSetting == null)
                    settingsElt.Add(new System.Xml.Linq.XElement(ns + "Setting", new System.Xml.Linq.XAttribute("name", name), new System.Xml.Linq.XAttribute("value", value)));
                else
                {
                    var xEnvSettingValue = xEnvSetting.Attribute("value");
                    if (xEnvSettingValue == null)
                        throw new ArgumentException("Passed in value, found Setting entry for " + name + ", but it had no value attribute");
                    xEnvSettingValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Adds a Certificate element with all three attributes when none has this name; otherwise
        /// only thumbprint and thumbprintAlgorithm are replaced, and SetAttributeValue creates them
        /// if absent.
        /// </summary>
        private void AddOrUpdateCert(System.Xml.Linq.XElement certsElt, System.Xml.Linq.XNamespace ns, string name, string thumbprint, string thumbprintAlg)
        {
            
                var xEnvCert = certsElt.Elements().Where(e => (string)e.Attribute("name") == name).FirstOrDefault();
                if (xEnvCert == null)
                    certsElt.Add(new System.Xml.Linq.XElement(ns + "Certificate",
                        new System.Xml.Linq.XAttribute("name", name),
                        new System.Xml.Linq.XAttribute("thumbprint", thumbprint),
                        new System.Xml.Linq.XAttribute("thumbprintAlgorithm", thumbprintAlg)));
                else
                {
                    xEnvCert.SetAttributeValue("thumbprint", thumbprint);
                    xEnvCert.SetAttributeValue("thumbprintAlgorithm", thumbprintAlg);
                }
         
        }
    }
}
