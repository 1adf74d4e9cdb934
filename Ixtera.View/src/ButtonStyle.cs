/*
 * Names the button looks by fixed numbers; the later members are aliases that share a value with
 * an earlier look, so Default and Plain both equal Secondary.
 */
namespace Ixtera.View
{
    public enum ButtonStyle
    {
        Primary = 0,
        Secondary = 1,
        Gold = 2,
        Danger = 3,
        Ghost = 4,
        Round = 5,
        Go = 6,
        // Other names the screens give these looks.
        Accent = Primary,
        Default = Secondary,
        Plain = Secondary,
        Yellow = Gold,
        Highlight = Gold,
        Active = Gold,
        Destructive = Danger,
        Success = Go,
        Mint = Go,
    }
}
