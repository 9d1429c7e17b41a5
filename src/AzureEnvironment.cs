/*
 * Holds the per-environment role state that FileGenerator writes out: each environment maps role
 * keys to instance counts, setting values, settings still needing a value, and certificates.
 * FromParent seeds a new environment from an existing one, so later changes to the child's
 * collections leave the parent's collections untouched. AzureConfigSettings keeps valued settings
 * and missing setting names apart, dropping a name from the missing set once it has a value.
 */
using System.Collections.Generic;
using System.Linq;

namespace SELVARIX.AzureConfig.Tasks
{
    public class AzureEnvironment
    {
        /// <summary>
        /// Copies each role's instance count, settings, missing names and certificate map into
        /// fresh containers, but the AzureRoleDetails and AzureCertificate objects themselves are
        /// shared by reference with the parent.
        /// </summary>
        public static AzureEnvironment FromParent(string envName, AzureEnvironment parent)
        {
            var child = new AzureEnvironment(envName);
            foreach (var kvp in parent.Roles)
            {
                var copyOfParentDetails = new AzureRoleEnvironmentDetails(kvp.Value.Details);
                copyOfParentDetails.Instances = kvp.Value.Instances;
                copyOfParentDetails.ConfigSettings.AddSettings(kvp.Value.ConfigSettings.Settings);
                copyOfParentDetails.ConfigSettings.AddMissing(kvp.Value.ConfigSettings.MissingSettings);
                copyOfParentDetails.Certificates = new Dictionary<string, AzureCertificate>(kvp.Value.Certificates);
                child.Roles.Add(kvp.Key, copyOfParentDetails);
            }
            return child;
        }
        public AzureEnvironment(string envName)
        {
            this.EnvName = envName;
            this.Roles = new Dictionary<string, AzureRoleEnvironmentDetails>();
        }
        public string EnvName { get; private set; }
        public IDictionary<string, AzureRoleEnvironmentDetails> Roles { get; private set; }
    }

    public class AzureRoleEnvironmentDetails
    {
        public AzureRoleEnvironmentDetails(AzureRoleDetails roleDetails)
        {
            Details = roleDetails;
            ConfigSettings = new AzureConfigSettings();
            Certificates = new Dictionary<string, AzureCertificate>();
        }
        public AzureRoleDetails Details { get; private set; }
        public string RoleName { get { return Details.RoleName; } }
        public int Instances { get; set; }
        public AzureConfigSettings ConfigSettings { get; set; }
        public Dictionary<string, AzureCertificate> Certificates { get; set; }        
    }

    public class AzureCertificate
    {
        public string Thumbprint { get; set; }
        public string ThumbprintAlgorithm { get; set; }
    }

    public class AzureConfigSettings
    {
        public AzureConfigSettings()
        {
            this.Settings = new Dictionary<string, string>();
        }

        public IDictionary<string, string> Settings { get; private set; }
        HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Reading this property removes any name that now also has a value, e.g. missing {A, B}
        /// with Settings holding B returns {A}; callers may add to the returned set directly.
        /// </summary>
        public ISet<string> MissingSettings
        {
            get
            {
                var alsoInSettings = _missing.Intersect(Settings.Keys);
                if (alsoInSettings.Any()) //Some config setting is both missing and present, purge from missing
                {
                    _missing = new HashSet<string>(_missing.Except(alsoInSettings)); //This is only possible if this property gets call after the mutable backing ISet changed
                }            
                return _missing;
            }
        }

        /// <summary>
        /// Later values win: a key that is already present is overwritten.
        /// </summary>
        public void AddSettings(IDictionary<string, string> settings)
        {
            foreach (var kvp in settings)
                Settings[kvp.Key] = kvp.Value; //Add new Config settings from any parent to this envs settings
        }

        /// <summary>
        /// Only names that still lack a value are recorded, e.g. passing {A, B} when Settings
        /// already has A adds just B.
        /// </summary>
        public void AddMissing(ISet<string> possiblyMissing)
        {
            var trulyMissing = possiblyMissing.Except(Settings.Keys);
            foreach (var missing in trulyMissing)
                MissingSettings.Add(missing); //Any Configsetting required and not supplied, falls into this envs required configsettings
        }
    }
}
