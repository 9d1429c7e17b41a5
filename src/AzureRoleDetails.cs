/*
 * Describes one role by name and type, and gathers the configuration setting keys attached to it.
 */
using System.Collections.Generic;

namespace SELVARIX.AzureConfig.Tasks
{
    public class AzureRoleDetails
    {
        public AzureRoleDetails(string roleName)
        {
            RoleName = roleName; 
            // A set, so adding the same key twice keeps one copy.
            ConfigurationSettingKeys = new HashSet<string>();
        }

        public string RoleName { get; private set; }

        public string RoleType { get; set; }

        public ISet<string> ConfigurationSettingKeys { get; private set; }
    }
}
