/*
 * Adapts three caller-supplied callbacks to ILog, sending messages, errors and debug text each to
 * its own delegate.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class GenericLog : ILog
    {
        private readonly Action<string> _message;
        private readonly Action<string> _error;
        private readonly Action<string> _debug;

        /// <summary>
        /// Each delegate is called as given, and the same delegate may be passed for more than one
        /// level.
        /// </summary>
        public GenericLog(Action<string> message, Action<string> error, Action<string> debug)
        {
            _message = message;
            _error = error;
            _debug = debug;
        }

        public void Message(string msg) => _message(msg);

        public void Error(string msg) => _error(msg);

        public void Debug(string msg) => _debug(msg);
    }
}
