namespace Ixtera.Sim;

/// <summary>How wet the weather is.</summary>
public enum WeatherLevel : byte { None, Cloudy, LightRain, Raining, HeavyRain, Storm }

/// <summary>What kind of sky a front brings.</summary>
public enum Sky : byte { Cloudy, Clear, Rain, Storm }

/// <summary>A weather front drifting over the map, from its start time to its end time.</summary>
public sealed class WeatherFront
{
    public int Id;
    public Sky Kind;
    public WeatherLevel Level;
    public bool Rising;
    public long NextMs;
    /// <summary>
    /// Position, speed and drift are whole numbers, so slow fronts move in integer steps.
    /// </summary>
    public int X, Y, Vx, Vy, DriftX, DriftY, Radius;
    public long StartMs, EndMs;
}
