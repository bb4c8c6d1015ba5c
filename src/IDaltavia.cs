namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The demo tool that hosts the player hands itself in through this type. The player on its
    /// own passes none.
    /// </summary>
    public interface IDaltavia
    {
    }
}
