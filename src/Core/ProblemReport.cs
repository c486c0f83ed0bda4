using System;

namespace Husk.Core
{
    /// A report someone made with the Report button, as it is posted to the website.
    [Serializable]
    public class ProblemReport
    {
        /// <summary>
        /// The class is serializable, so field names are the posted keys; renaming one changes what
        /// the website receives.
        /// </summary>
        public string kind;
        public string version;
        public string message;
        public string name;
        public string os;
        public string gpu;
        public string cpu;
        public int memoryMB;
        public string scene;
        public string clientId;
        public string errors;
        public string log;
        public string where;
        public string picture;
    }
}
