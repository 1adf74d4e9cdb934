/*
 * Names the nine outfit slots with fixed numbers from zero to eight.
 */
namespace Ixtera.View
{
    public enum OutfitSlot
    {
        Headwear = 0,
        Face = 1,
        Head = 2,
        Body = 3,
        Arms = 4,
        Legs = 5,
        Cape = 6,
        Back = 7,
        Extra = 8,
    }
}
