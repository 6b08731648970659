/*
 * Carries four descriptive strings about an instance, each reading "N/A" until a caller assigns
 * it.
 */
namespace eg.gui
{
    internal class InstanceInfo
    {
        public InstanceInfo()
        {
            Id = "N/A";
            GAType = "N/A";
            AIType = "N/A";
            Version = "N/A";
        }

        public string Id { get;  set; }
        public string GAType { get;  set; }
        public string AIType { get;  set; }
        public string Version { get;  set; }
 
    }
}
