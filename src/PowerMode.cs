namespace Sydabex.ForsakenPowerHotbar;

/// <summary>
/// One and All keep powers passive. Vanilla leaves activation, cooldown and HUD to the game.
/// Stored as a setting, so the numbers must stay fixed.
/// </summary>
public enum PowerMode
{
    /// <summary>
    /// Only the selected unlocked power is passive.
    /// </summary>
    One = 0,
    All = 1,
    /// <summary>
    /// Power is activated the normal way.
    /// </summary>
    Vanilla = 2
}
