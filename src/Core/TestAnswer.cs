namespace Husk.Core
{
    /// <summary>
    /// An answer someone gave on a test item: the verdict, a note, the name
    /// shown, when it was given, and whether it is the asking player's own.
    /// </summary>
    [System.Serializable]
    public class TestAnswer
    {
        /// <summary>
        /// The field names are the keys in the serialized form, so renaming one changes what is
        /// read.
        /// </summary>
        public string item;
        public string verdict;
        public string note;
        public string name;
        public string at;
        public bool mine;
    }

    /// <summary>
    /// The reply with the answers to a test item, and whether it succeeded.
    /// </summary>
    [System.Serializable]
    public class TestAnswersReply
    {
        public bool ok;
        public TestAnswer[] answers;
    }
}
