namespace Husk.Items
{
    /// <summary>
    /// Where a hidden thing can be placed.
    /// </summary>
    public enum PlaceKind : byte
    {
        /// <summary>
        /// Byte-backed and numbered from zero; SideTable is the default place.
        /// </summary>
        SideTable,
        Shelf,
        Mantel,
        Desk,
        Counter,
        Table,
        WindowSeat,
        UnderBed,
        FloorCorner,
        WardrobeTop,
        CoatPocket,
        FurnitureTop,
        Drawer,
        Wardrobe,
        Cupboard,
        Chest,
    }
}
