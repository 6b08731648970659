using System;
using System.Collections.Generic;

namespace eg.aim
{
    /// <summary>
    /// Define known endpoints and retrieve them through their ordinal
    /// </summary>
    internal sealed class Endpoint
    {
        /// <summary>
        /// The raw URL a request must match exactly to select this endpoint, so a query string or
        /// missing leading slash makes ValueOf reject it.
        /// </summary>
        private const string STATUS_ENDPOINT = "/status";

        /// <summary>
        /// Get the path of the current endpoint.
        /// </summary>
        public string Path { get; private set; }

        private Endpoint(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Return the Endpoint for a given string representation.
        /// </summary>
        /// <param name="s">The string representation of the desired Endpoint</param>
        /// <returns>The endpoint corresponding to the given string representation</returns>
        /// <exception cref="ArgumentException">No endpoint is found for the give string representation</exception>
        public static Endpoint ValueOf(string s)
        {
            // Comparison is ordinal and case-sensitive; a null string matches no case and falls
            // through to the exception.
            switch(s)
            {
                case STATUS_ENDPOINT:
                    return Endpoint.STATUS;
            }
            
            throw new ArgumentException("Unknown endpoint " + s);
        }

        /// <summary>
        ///  Return the values of the Endpoint enum as an array.
        /// </summary>
        /// <returns>The values of the Endpoint enum as an array</returns>
        public static IList<Endpoint> Values()
        {
            // Any new endpoint must be added here as well, or the listener will never register a
            // prefix for it.
            return new List<Endpoint>() { STATUS};
        }

        /// <summary>
        /// Declared after the constant it uses; Values and ValueOf hand back this single instance,
        /// so reference equality works for comparisons.
        /// </summary>
        public static readonly Endpoint STATUS = new Endpoint(STATUS_ENDPOINT);
    }
}
