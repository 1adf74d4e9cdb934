using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>The match servers a mode runs, as the lobby starts them.</summary>
    public static class ServerRooms
    {
        /// <summary>A new server's name when none is typed, e.g. "Zed's Mini Match"; "My" stands in
        /// for a missing account name, as the lobby's name field does.</summary>
        public static string Name(byte mode, string owner) =>
            (string.IsNullOrEmpty(owner) ? "My" : owner) + "'s " + MatchModes.Name(mode);
    }
}
