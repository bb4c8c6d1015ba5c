/*
 * Writes log lines to the console colored by level (green messages, red errors, gray debug),
 * putting back the earlier foreground color after each write.
 */
using System;

namespace Syvidor.Daltavia.Stubble
{
    class ConsoleLog : ILog
    {
        public void Message(string msg)
        {
            ExecuteWithColor(() => Console.WriteLine(msg), ConsoleColor.Green);
        }

        public void Error(string msg)
        {
            ExecuteWithColor(() => Console.WriteLine(msg), ConsoleColor.Red);
        }

        public void Debug(string msg)
        {
            ExecuteWithColor(() => Console.WriteLine(msg), ConsoleColor.Gray);
        }

        private void ExecuteWithColor(Action action, ConsoleColor color)
        {
            // Saved first so that later console output is not left in this level's color.
            var prevColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            action();
            Console.ForegroundColor = prevColor;
        }
    }
}
