/*
 * Holds integer key codes for scripts, each copied from the Keys value of the same name. Because
 * they are constants, their values are fixed into any code compiled against them.
 */
using System.Windows.Forms;

namespace Platform.Windows
{
    /// <summary>
    /// Key codes for the Lua "keys" table, the System.Windows.Forms.Keys values under the same
    /// names.
    /// </summary>
    public static class LuaKeys
    {
        /// <summary>
        /// The letter keys take their uppercase ASCII codes: A is 65 and Z is 90.
        /// </summary>
        public const int A = (int)Keys.A;
        public const int B = (int)Keys.B;
        public const int C = (int)Keys.C;
        public const int D = (int)Keys.D;
        public const int E = (int)Keys.E;
        public const int F = (int)Keys.F;
        public const int G = (int)Keys.G;
        public const int H = (int)Keys.H;
        public const int I = (int)Keys.I;
        public const int J = (int)Keys.J;
        public const int K = (int)Keys.K;
        public const int L = (int)Keys.L;
        public const int M = (int)Keys.M;
        public const int N = (int)Keys.N;
        public const int O = (int)Keys.O;
        public const int P = (int)Keys.P;
        public const int Q = (int)Keys.Q;
        public const int R = (int)Keys.R;
        public const int S = (int)Keys.S;
        public const int T = (int)Keys.T;
        public const int U = (int)Keys.U;
        public const int V = (int)Keys.V;
        public const int W = (int)Keys.W;
        public const int X = (int)Keys.X;
        public const int Y = (int)Keys.Y;
        public const int Z = (int)Keys.Z;
        /// <summary>
        /// The digit keys on the main row, 48 to 57, match the characters '0' to '9'. The numeric
        /// keypad's digits are not listed.
        /// </summary>
        public const int D0 = (int)Keys.D0;
        public const int D1 = (int)Keys.D1;
        public const int D2 = (int)Keys.D2;
        public const int D3 = (int)Keys.D3;
        public const int D4 = (int)Keys.D4;
        public const int D5 = (int)Keys.D5;
        public const int D6 = (int)Keys.D6;
        public const int D7 = (int)Keys.D7;
        public const int D8 = (int)Keys.D8;
        public const int D9 = (int)Keys.D9;
        /// <summary>
        /// F1 to F12 run from 112 to 123.
        /// </summary>
        public const int F1 = (int)Keys.F1;
        public const int F2 = (int)Keys.F2;
        public const int F3 = (int)Keys.F3;
        public const int F4 = (int)Keys.F4;
        public const int F5 = (int)Keys.F5;
        public const int F6 = (int)Keys.F6;
        public const int F7 = (int)Keys.F7;
        public const int F8 = (int)Keys.F8;
        public const int F9 = (int)Keys.F9;
        public const int F10 = (int)Keys.F10;
        public const int F11 = (int)Keys.F11;
        public const int F12 = (int)Keys.F12;
        /// <summary>
        /// The arrow keys are 37 (Left), 38 (Up), 39 (Right) and 40 (Down).
        /// </summary>
        public const int Left = (int)Keys.Left;
        public const int Right = (int)Keys.Right;
        public const int Up = (int)Keys.Up;
        public const int Down = (int)Keys.Down;
        public const int Space = (int)Keys.Space;
        public const int Enter = (int)Keys.Enter;
        public const int Escape = (int)Keys.Escape;
        public const int Tab = (int)Keys.Tab;
        /// <summary>
        /// Back is the backspace key, 8.
        /// </summary>
        public const int Back = (int)Keys.Back;
        /// <summary>
        /// ShiftKey (16) is the generic shift code, while LShiftKey (160) and RShiftKey (161) name
        /// one side each. A check against one code does not match the others.
        /// </summary>
        public const int ShiftKey = (int)Keys.ShiftKey;
        public const int LShiftKey = (int)Keys.LShiftKey;
        public const int RShiftKey = (int)Keys.RShiftKey;
        /// <summary>
        /// The same holds for control: ControlKey is 17, and the left and right keys are 162 and
        /// 163.
        /// </summary>
        public const int ControlKey = (int)Keys.ControlKey;
        public const int LControlKey = (int)Keys.LControlKey;
        public const int RControlKey = (int)Keys.RControlKey;
    }
}
