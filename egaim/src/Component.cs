/*
 * Defines a fixed set of three component identities, each carrying a string id. The private
 * constructor means only the three static instances exist. GetInstalledVersion passes the instance
 * itself to Configuration.GetComponentVersion for the lookup.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;


namespace eg.aim
{
    sealed class Component
    {
        public string Id
        {
            get; private set;
        }
        
        private const string AIM_ID = "EC2ElasticGPUs_Manager";
        private const string OPENGL_LIBRARY_ID = "EC2ElasticGPUs_OGL";
        private const string OPENGL_REDIRECTOR_ID = "EC2ElasticGPUs_OGLRD";

        public static readonly Component AIM = new Component(AIM_ID);
        public static readonly Component OPENGL_LIBRARY = new Component(OPENGL_LIBRARY_ID);
        public static readonly Component OPENGL_REDIRECTOR = new Component(OPENGL_REDIRECTOR_ID); 

        private Component(string id)
        {
            Id = id;
        }

        public string GetInstalledVersion()
        {
            return Configuration.GetComponentVersion(this);
        }

        /// <summary>
        /// Builds a new list on each call, in a fixed order, so a caller that changes it leaves the
        /// static instances and later calls unaffected.
        /// </summary>
        public static IList<Component> Values()
        {
            return new List<Component>() {
                    AIM,
                    OPENGL_LIBRARY,
                    OPENGL_REDIRECTOR
            };
        }
    }
}
