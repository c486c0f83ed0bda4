/*
 * Eight item ids, from Key at 0 through FieldMap at 7.
 */
namespace Husk.Items
{
    public enum ItemId
    {
        Key,
        Note,
        WhiskyBottle,
        Hammer,
        Rag,
        BoltCutters,
        Lantern,
        FieldMap,
    }
}
