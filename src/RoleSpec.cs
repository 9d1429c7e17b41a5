/*
 * Specifies one role by its type and instance count.
 */
namespace SELVARIX.AzureConfig.Tasks
{
    public class RoleSpec
    {
        public string Type { get; set; }

        public int Instances { get; set; }
    }
}
