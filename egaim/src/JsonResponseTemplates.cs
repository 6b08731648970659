/*
 * Holds data classes that the JSON serializer turns into response bodies. The lowercase property
 * names become the JSON field names as written. Every class sets the same fixed version string in
 * its constructor. EndpointListener fills JsonStatusResponse from the current status value.
 */
using System.Collections.Generic;

namespace eg.aim
{
    /// <summary>
    /// This class groups all the different templates that need to be converted to JSON.
    /// </summary>
    internal class JsonComponentsContainer
    {
        public JsonComponentsContainer()
        {
            version = "2016-11-30";
            // The 3 is only an initial capacity; the list still grows past three components.
            components = new List<JsonComponent>(3);
        }

        public string version { get; set; }

        public IList<JsonComponent> components { get; set; }
    }

    internal class JsonComponent
    {
        public JsonComponent(string id, string version)
        {
            this.id = id;
            this.version = version;
        }

        public string id { get; set; }

        public string version { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null unless assigned.
        /// </summary>
        public string path { get; set; }
    }

    internal class JsonStatusResponse
    {
        public JsonStatusResponse(string status)
        {
            version = "2016-11-30";
            this.status = status;
        }

        public string version { get; set; }

        public string status { get; set; }
    }

    internal class JsonHealth
    {
        public JsonHealth()
        {
            version = "2016-11-30";
        }

        public string version { get; set; }

        /// <summary>
        /// Stays null until a caller assigns it, since the constructor sets only version.
        /// </summary>
        public string status { get; set; }
    }
}
