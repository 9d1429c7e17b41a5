using System.Collections.Generic;

namespace SELVARIX.AzureConfig.Tasks
{
    public class AzureConfig
    {
        public AzureConfig(string name)
        {
            Name  = name;
            Roles = new Dictionary<string, AzureRoleDetails>();
            Environments = new Dictionary<string, AzureEnvironment>();
        }

        /// <summary>
        /// Stores the given dictionaries by reference without copying, so later changes through
        /// Roles or Environments show up in the caller's instances. Null arguments are kept as
        /// null.
        /// </summary>
        public AzureConfig(string name, IDictionary<string, AzureRoleDetails> roles, IDictionary<string, AzureEnvironment> envs)
        {
            Name = name; 
            Roles = roles;
            Environments = envs;
        }

        public string Name { get; private set; }

        /// <summary>
        ///     Contains the details of all the roles available in the entire product.
        /// </summary>
        public IDictionary<string, AzureRoleDetails> Roles { get; private set; }

        /// <summary>
        ///     Contains a mapping to all the environments and their respective subscription details.
        /// </summary>
        public IDictionary<string, AzureEnvironment> Environments { get; private set; }
    }
}
