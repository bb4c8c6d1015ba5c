namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// A sink for the player's log lines, one method a level.
    /// </summary>
    public interface ILog
    {
        void Message(string msg);
        void Error(string msg);
        void Debug(string msg);
    }
}
