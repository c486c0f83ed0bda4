namespace Husk.UI
{
    /// <summary>
    /// One line of the item menu.
    /// </summary>
    public enum BagChoice
    {
        /// <summary>
        /// Hold is zero; each line's number is its position here.
        /// </summary>
        Hold,
        PutAway,
        Use,
        Drop,
        Combine,
        Split,
    }
}
