namespace Husk.Core
{
    /// <summary>
    /// An answer on a test item as it is sent: the game version, the item,
    /// the verdict, a note, an optional name, and this install's client id.
    /// </summary>
    [System.Serializable]
    public class TestAnswerToSend
    {
        /// <summary>
        /// The field names are the keys when serialized, so renaming one changes what is sent.
        /// </summary>
        public string version;
        public string item;
        public string verdict;
        public string note;
        public string name;
        public string clientId;
    }
}
