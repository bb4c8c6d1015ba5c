using System;
using System.Runtime.InteropServices;

using MoonSharp.Interpreter;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// A MoonSharp Script whose load and call steps are serialized on one lock. Lua print output is
    /// sent to the log as messages.
    /// </summary>
    [ComVisible(false)]
    public class StubbleScript : Script
    {
        private readonly ILog _log;
        private readonly object _syncObj = new object();

        public StubbleScript(ILog log)
        {
            _log = log;
            Options.DebugPrint = AppendToOutput;
        }

        /// <summary>
        /// Calls lua function in case it exists in this script and returns its findings.
        /// </summary>
        /// <param name="funcName">Name of the function we are going to call.</param>
        /// <param name="args">Parameters appropritae for this function.</param>
        /// <returns>Result of function execution, null in case no function called.</returns>
        public DynValue CallFunctionThreadsafeIfAvailable(string funcName, params object[] args)
        {
            var luaFunc = Globals.Get(funcName);
            // A global that is not a function is never called and yields null.
            return luaFunc != null && luaFunc.Type == DataType.Function ? CallThreadSafe(luaFunc, args) : null;
        }

        /// <summary>
        /// Runs specific Lua script code in a thread-safe manner.
        /// </summary>
        /// <param name="code">Code to execute.</param>
        /// <param name="globalTable">globalTable that's going to be passed to the code being executed.</param>
        /// <param name="codeFriendlyName">Name of the code - f.i. name of the file this code is taken from.</param>
        /// <returns>Result of the function - normally this is empty.</returns>
        public string RunThreadSafe(string code, Table globalTable = null, string codeFriendlyName = null)
        {
            try
            {
                // The lock is held across both load and call. CallThreadSafe takes it again, which
                // Monitor allows on the same thread.
                lock (_syncObj)
                {
                    var func = LoadString(code, globalTable, codeFriendlyName);
                    var result = CallThreadSafe(func);
                    return result.ToPrintString();
                }
            }
            catch (InterpreterException e)
            {
                // This catches errors from LoadString and reports them with this script's context.
                // Only the message is logged here.
                var exception = new StubbleScriptException(e, this);
                _log.Error(exception.Message);
                throw exception;
            }
        }

        private DynValue CallThreadSafe(DynValue function, params object[] args)
        {
            try
            {
                lock (_syncObj)
                {
                    return Call(function, args);
                }
            }
            catch (InterpreterException e)
            {
                var exception = new StubbleScriptException(e, this);
                // Runtime errors are logged with the full exception text before being rethrown.
                _log.Error(exception.ToString());
                throw exception;
            }
        }

        private void AppendToOutput(string text) => _log.Message(text);
    }
}
