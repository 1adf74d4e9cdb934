/*
 * Holds the display names of six rival lords as fixed string constants, with no other data or
 * behaviour.
 */
namespace Ixtera.Sim;

/// <summary>The names of the rival lords.</summary>
public static class LordNames
{
    public const string Baron = "Baron Vorn";
    public const string Warlord = "Warlord Kael";
    public const string Duke = "Duke Morrow";
    public const string Admiral = "Admiral Sarn";
    public const string Magnate = "Magnate Grell";
    public const string Overseer = "The Overseer";
}
