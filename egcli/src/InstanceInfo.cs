/*
 * Holds the attachment id, the type and the component version string, each "N/A" until set.
 */
namespace eg.cli
{
    class InstanceInfo
    {
        public InstanceInfo()
        {
            Id = "N/A";
            Type = "N/A";
            Version = "N/A";
        }

        public string Id { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
    }
}
