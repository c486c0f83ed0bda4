/*
 * Where the radio is: PutDown is 0, InHand is 1, InPocket is 2.
 */
namespace Husk.Items
{
    public enum RadioPlace
    {
        PutDown,
        InHand,
        InPocket,
    }
}
