using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>The game's button: a plate, its label and what a press does.</summary>
    public class UiButton : Button
    {
    }
}
