/*
 * Describes a span in a source file as a path plus start and end line and column, where a negative
 * value means undefined. It can be built from values, copied from another location, or taken from
 * a MoonSharp SourceRef. It formats itself as the path followed by a coordinate list, and it can
 * read the spanned text back from disk.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;

using MoonSharp.Interpreter.Debugging;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class SourceLocation
    {
        public string FullPath { get; internal set; }
        public int FromLine { get; internal set; }
        public int ToLine { get; internal set; }
        public int FromChar { get; internal set; }
        public int ToChar { get; internal set; }

        public string LocationString
        {
            get
            {
                var args = new [] {FromLine, FromChar, ToLine, ToChar};
                // With all four defined the result is the full list, for example (3,4,5,8). With
                // all four undefined there is no suffix. Otherwise it gives the start line and
                // column plus the end column when known, or the line alone.
                if (args.All(IsDefined))
                    return $"({string.Join(",", args)})";
                if (args.All(IsUndefined))
                    return string.Empty;

                if (IsDefined(FromLine) && IsDefined(FromChar))
                    return IsDefined(ToChar) ? $"({FromLine},{FromChar},{ToChar})" : $"({FromLine},{FromChar})";

                return $"({FromLine})";
            }
        }

        public SourceLocation(string fullPath, int fromLine, int toLine = -1, int fromChar = -1, int toChar = -1)
        {
            FullPath = fullPath;
            FromLine = fromLine;
            ToLine = toLine;
            FromChar = fromChar;
            ToChar = toChar;
        }

        /// <summary>
        /// A null source leaves every coordinate at -1 from the default constructor and keeps only
        /// the path.
        /// </summary>
        public SourceLocation(string fullPath, SourceLocation location) : this()
        {
            FullPath = fullPath;
            if (location != null)
            {
                FromLine = location.FromLine;
                ToLine = location.ToLine;
                FromChar = location.FromChar;
                ToChar = location.ToChar;
            }
        }

        public SourceLocation(string fullPath, SourceRef sourceRef) : this()
        {
            FullPath = fullPath;
            if (sourceRef != null)
            {
                FromLine = sourceRef.FromLine;
                ToLine = sourceRef.ToLine;
                FromChar = sourceRef.FromChar;
                ToChar = sourceRef.ToChar;
            }
        }

        // Default constructor.
        internal SourceLocation()
        {
            FromLine = -1;
            ToLine = -1;
            FromChar = -1;
            ToChar = -1;
        }

        public override string ToString()
        {
            return $"{FullPath}{LocationString}";
        }

        public bool TryGetContent(out string content)
        {
            content = null;

            try
            {
                // Reads lines FromLine through ToLine, cuts the first line from FromChar and then
                // the last line to ToChar characters. Any exception, such as a missing file or an
                // out-of-range column, returns false with content left null.
                var lines = File.ReadLines(FullPath).Skip(FromLine).Take(1 + ToLine - FromLine).ToArray();
                if (IsDefined(FromChar)) lines[0] = lines[0].Substring(FromChar);
                if (IsDefined(ToChar)) lines[lines.Length - 1] = lines[lines.Length - 1].Substring(0, ToChar);
                content = string.Join(Environment.NewLine, lines);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any negative value counts as undefined, not only -1.
        /// </summary>
        static bool IsUndefined(int line) => line < 0;
        static bool IsDefined(int line) => !IsUndefined(line);
    }
}
