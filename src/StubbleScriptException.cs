using System;
using System.Linq;
using MoonSharp.Interpreter;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// A Lua error with the location, source and call stack of its innermost call. A syntax error
    /// has no call stack and so no context.
    /// </summary>
    public class StubbleScriptException : Exception
    {
        public ExecutionContext ExecutionContext { get; }

        public StubbleScriptException(InterpreterException exception, StubbleScript script)
            : base(exception.DecoratedMessage ?? exception.Message, exception)
        {
            var location = exception.CallStack?.FirstOrDefault()?.Location;
            if (location != null)
            {
                var code = script.GetSourceCode(location.SourceIdx);
                ExecutionContext = new ExecutionContext(new SourceLocation(code.Name, location), code, exception.CallStack);
            }
        }

        public override string ToString() => ExecutionContext == null ? Message : Message + Environment.NewLine + ExecutionContext;
    }
}
