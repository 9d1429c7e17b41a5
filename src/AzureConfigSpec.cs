/*
 * Holds a Json.NET-readable description of a named configuration, with its environments and role
 * specs, starting empty when JSON omits them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SELVARIX.AzureConfig.Tasks
{
    public class AzureConfigSpec
    {
        public AzureConfigSpec()
        {
            Environments = new Dictionary<string, EnvironmentSpec>();
            Roles = new List<RoleSpec>();
        }

        public string Name { get; set; }

        /// <summary>
        /// Read from and written to the JSON key envs, not the property name.
        /// </summary>
        [JsonProperty("envs")]
        public Dictionary<string,EnvironmentSpec> Environments {get; set; }

        public List<RoleSpec> Roles { get; set; }
    }
}
