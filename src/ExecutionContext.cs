/*
 * Captures where a Lua script is executing: a source location, the source text and an optional
 * call stack. The constructor immediately builds MarkedSource, which is a copy of the located
 * lines followed by a caret line pointing at the start and end columns. ToString joins the
 * location, call stack and marked code into one report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MoonSharp.Interpreter.Debugging;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class ExecutionContext
    {
        private readonly SourceLocation _location = null;
        private readonly SourceCode _code = null;
        private readonly IEnumerable<WatchItem> _callstack = null;

        public SourceLocation Location => _location;

        public string MarkedSource { get; private set; }

        /// <summary>
        /// Null when no call stack was given; otherwise one string per watch item.
        /// </summary>
        public string[] CallstackLines => _callstack?.Select(item => item.ToString()).ToArray();

        public ExecutionContext(SourceLocation location, MoonSharp.Interpreter.Debugging.SourceCode code, IEnumerable<WatchItem> callstack)
        {
            _location = location;
            _code = code;
            _callstack = callstack;
            SetMarkedSource();
        }

        #region Private functionality

        void SetMarkedSource()
        {
            // MarkedSource stays null when the start line lies outside the source.
            if (_location.FromLine < 0 || _location.FromLine >= _code.Lines.Length)
                return;

            // When ToLine is before FromLine, for example -1 for undefined, only the start line is
            // shown.
            // An end line beyond the source is cut to its last line.
            var linesToTake = 1;
            if (_location.ToLine >= _location.FromLine)
                linesToTake = Math.Min(_location.ToLine, _code.Lines.Length - 1) - _location.FromLine + 1;

            var result = _code.Lines.Skip(_location.FromLine).Take(linesToTake)
                .Aggregate(string.Empty, (l, r) => l + r.TrimEnd('\r') + Environment.NewLine);

            if (!result.EndsWith(Environment.NewLine))
                result += Environment.NewLine;

            // Figure out how many tabs has the last line we took, up to the start column or its end.
            var lastLine = _code.Lines[_location.FromLine + linesToTake - 1];
            // The tabs are repeated on the caret line so it lines up with the source, and the rest
            // of the columns become spaces: FromChar 5 on "\t\tfoo" gives 2 tabs and then 3
            // spaces.
            var tabsCount = GetNumberOfTabs(lastLine.Substring(0, Math.Min(_location.FromChar, lastLine.Length)));

            if (_location.FromChar > 0)
            {
                result += new String('\t', tabsCount);
                var spaces = _location.FromChar - tabsCount;
                if (spaces > 0)
                    result += new String(' ', spaces);
            }

            result += '^';

            // FromChar 4 and ToChar 8 give a count of 3, so 2 spaces follow the first caret and
            // the carets land at columns 4 and 7. When the count is 2 or less, the carets are
            // adjacent.
            var count = _location.ToChar - _location.FromChar - 1;
            if (count > 1)
                result += new String(' ', count - 1);
            result += '^';

            MarkedSource = result;
        }

        public override string ToString()
        {
            var str = new StringBuilder();

            // Each section is written only when its data exists, and call stack lines are indented
            // with a tab under their heading.
            if (Location != null)
                str.AppendLine($"Location: {Location}");

            var cs = CallstackLines;
            if (cs != null)
            {
                str.AppendLine("Callstack:");
                str.AppendLine(string.Join(Environment.NewLine, cs.Select(line => "\t" + line)));
            }

            if (MarkedSource != null)
            {
                str.AppendLine("Code:");
                str.AppendLine(MarkedSource);
            }

            return str.ToString();
        }

        static int GetNumberOfTabs(string text) => text.Count(ch => ch == '\t');

        #endregion
    }
}
