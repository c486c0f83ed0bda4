using System;

namespace Husk.Core
{
    /// <summary>The updater's manifest: which version is offered, its file, checksum, size and notes.</summary>
    [Serializable]
    public class UpdateManifest
    {
        /// <summary>
        /// Filled by field name, so renaming a field changes the key it reads.
        /// </summary>
        public string version;
        public string file;
        public string sha256;
        public long size;
        public string title;
        public string[] notes;
    }
}
