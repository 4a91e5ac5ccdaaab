namespace Sydabex.ForsakenPowerHotbar;

/// <summary>
/// One and All keep powers passive. Vanilla leaves activation, cooldown and HUD to the game.
/// </summary>
public enum PowerMode
{
    One,
    All,
    Vanilla
}
