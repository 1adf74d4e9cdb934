/*
 * Lists the easing curves by name, numbered zero to five.
 */
namespace Ixtera.View
{
    public enum Ease
    {
        Linear = 0,
        OutCubic = 1,
        InCubic = 2,
        InOutSine = 3,
        OutBack = 4,
        OutElastic = 5,
    }
}
