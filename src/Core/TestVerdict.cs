namespace Husk.Core
{
    /// <summary>What a tester said about one feature they tried.</summary>
    public enum TestVerdict
    {
        /// <summary>
        /// Worked is zero, so an unset verdict reads as Worked.
        /// </summary>
        Worked,
        Kinda,
        Broken,
    }
}
