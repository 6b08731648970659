/*
 * Defines the feedback payload shapes: a base record with a fixed version, a context whose OS
 * defaults to "Windows", a type label and a string value. The UX subtype relabels the type as "UX"
 * and replaces the value with a score and notes object.
 */
namespace eg.gui
{
    internal class JsonInstanceContext
    {
        const string WIN_OS = "Windows";

        public JsonInstanceContext()
        {
            OS = WIN_OS;
        }

        public string OS { get; set; }
        public string InstanceType { get; set; }
    }

    internal class JsonFeedback
    {
        const string VERSION = "2017-07-01";

        public JsonFeedback()
        {
            Version = VERSION;
            // The base constructor runs before a subclass constructor, so a subclass can overwrite
            // this label, as the UX type does.
            Feedback = "Feedback";
            Context = new JsonInstanceContext();
            Value = "";
        }

        public string Version { get; set; }
        public JsonInstanceContext Context { get; set; }
        public string Feedback { get; set; }
        // the value of the feedback: concrete payload per feedback type
        public string Value { get; set; }
    }

    internal class JsonUXValue
    {
        public string Score { get; set; }
        public string Notes { get; set; }
    }

    internal class JsonUXFeedback : JsonFeedback
    {
        const string UX_TYPE = "UX";

        public JsonUXFeedback()
        {
            Feedback = UX_TYPE;
            Value = new JsonUXValue();
        }

        /// <summary>
        /// This hides the base string Value rather than overriding it, so a UX feedback held
        /// through a JsonFeedback reference still shows the base Value "" while its Feedback reads
        /// "UX".
        /// </summary>
        new public JsonUXValue Value { get; set; }
    }
}
