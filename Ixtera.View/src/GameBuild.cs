using UnityEngine;

namespace Ixtera.View
{
    // What this build of the game carries.
    public static class GameBuild
    {
        // The design editor ships only in builds that hold its scene.
        public static bool HasEditor => Application.CanStreamedLevelBeLoaded("Editor");
    }
}
