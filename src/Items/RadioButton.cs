namespace Husk.Items
{
    /// <summary>
    /// A button on the radio.
    /// </summary>
    public enum RadioButton
    {
        /// <summary>
        /// Previous is zero, so an unset button reads as Previous.
        /// </summary>
        Previous,
        Play,
        Pause,
        Stop,
        Next,
    }
}
