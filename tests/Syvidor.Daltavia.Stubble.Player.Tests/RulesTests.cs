/*
 * These tests drive the player's private members through reflection against the real Demo,
 * DemoPlayer, ScriptManager and platform classes. Static fields such as _customRenderSize persist
 * between calls, so tests that set one reset it before or after use. DemoPlayer.Instance is one
 * shared object, and a ScriptManager must be prepared before it accepts code and shut down at the
 * end. The tests cover argument parsing, launcher settings, resolution lists, debug keys,
 * normalised input, Lua frame calls and errors, source locations, vector operators and the three
 * logs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble.Lua.Renderer;
using Syvidor.Daltavia.Stubble.Services;
using Xunit;

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// The rules the jobs rest on, through the player's own classes in this process.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Instance and Static are combined so one constant finds both the static _customRenderSize
        /// and instance fields such as _scriptPath.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// xUnit builds a new class instance for each test, so this list holds only the error lines
        /// from the current test.
        /// </summary>
        readonly List<string> _errors = new List<string>();

        /// <summary>
        /// Each read makes a new GenericLog that discards messages and debug lines and appends
        /// errors to _errors.
        /// </summary>
        ILog Log => new GenericLog(m => { }, _errors.Add, d => { });

        /// <summary>
        /// GetValue ignores the demo argument for static fields, so this helper reads both kinds.
        /// </summary>
        static object Field(object demo, string name) => typeof(Demo).GetField(name, Private).GetValue(demo);

        static Demo Parse(params string[] args)
        {
            // The static size is cleared first because a previous parse or test may have set it,
            // and it would otherwise carry into this one.
            typeof(Demo).GetField("_customRenderSize", Private).SetValue(null, null);
            var demo = new Demo();
            // ProcessArguments reports success as a bool; each case here must parse successfully.
            Assert.True((bool)typeof(Demo).GetMethod("ProcessArguments", Private).Invoke(demo, new object[] { args }));
            return demo;
        }

        [Fact]
        public void CommandLineTakesFlagsAndOnlyTheLastArgumentAsInput()
        {
            // Here "x" is not a valid size after -dim, so the custom size stays null, and only the
            // final argument becomes the script.
            var demo = Parse("-s", "-w", "-dim", "x", "600", "intro.LUA");
            Assert.Equal("intro.LUA", Field(demo, "_scriptPath"));
            Assert.True((bool)Field(demo, "_skipSettingsDialog"));
            Assert.Equal(true, Field(demo, "_runWindowed"));
            Assert.Null(typeof(Demo).GetField("_customRenderSize", Private).GetValue(null));

            // A .zip as the final argument selects archive mode instead of a script.
            demo = Parse("demo.zip");
            Assert.Equal("RunFromArchive", Field(demo, "_runMode").ToString());
            Assert.Equal("demo.zip", Field(demo, "_archivePath"));

            // With -dump, the archive is the last argument, "b", not the one that follows the
            // flag.
            demo = Parse("-dump", "a", "b");
            Assert.Equal("ExtractData", Field(demo, "_runMode").ToString());
            Assert.Equal("b", Field(demo, "_archivePath"));

            // A script name that is not the last argument is ignored, so no script path is set.
            demo = Parse("other.lua", "-w");
            Assert.Null(Field(demo, "_scriptPath"));
        }

        [Fact]
        public void LauncherLinesSplitAtTheFirstEqualsSign()
        {
            var settings = new Dictionary<string, string>();
            var add = typeof(Demo).GetMethod("AddToDictionary", Private);
            // Each line splits at its first '=' with the key trimmed, so "Go=Now" keeps its inner
            // '='. A line with an empty key or no '=' is skipped, and a repeated key keeps its
            // last value.
            foreach (var line in new[] { "LaunchButtonText = Go=Now", "=value", "no equals", "SkipDialog=1", "SkipDialog=2" })
                add.Invoke(null, new object[] { settings, line });

            Assert.Equal(new Dictionary<string, string> { ["LaunchButtonText"] = "Go=Now", ["SkipDialog"] = "2" }, settings);
        }

        [Fact]
        public void ResolutionsStartNativeThenHalfQuarterAndSmallerPresetsWithDimFirst()
        {
            var screen = Screen.AllScreens[0].Bounds.Size;
            // The expected list below is only valid on a 1920x1080 primary screen, so the test
            // fails on any other screen.
            Assert.Equal(new Size(1920, 1080), screen);
            var getDisplays = typeof(Demo).GetMethod("GetDisplays", Private);
            var custom = typeof(Demo).GetField("_customRenderSize", Private);

            custom.SetValue(null, null);
            var first = ((IEnumerable<DisplayInformation>)getDisplays.Invoke(null, null)).First();
            // The list starts from the native 1920x1080 and continues down through 1600x900,
            // 1280x720, 960x540, 640x360 and 480x270.
            Assert.Equal(new[] { "1920x1080", "1600x900", "1280x720", "960x540", "640x360", "480x270" },
                first.Resolutions.Select(r => $"{r.Width}x{r.Height}"));

            // A custom size set by -dim takes the first place in the list.
            custom.SetValue(null, new Size(800, 600));
            try
            {
                first = ((IEnumerable<DisplayInformation>)getDisplays.Invoke(null, null)).First();
                Assert.Equal(new Size(800, 600), first.Resolutions[0]);
            }
            finally
            {
                // The static size is cleared even if an assert fails, so later tests see no custom
                // size.
                custom.SetValue(null, null);
            }
        }

        [Fact]
        public void DebugKeysSeekAndPauseOnlyInDebugMode()
        {
            var form = new Form();
            form.Show();
            var player = DemoPlayer.Instance;
            var manager = new ScriptManager(Log);
            player.Initialize(manager, Log, new FormsInputSource(form));
            var keyDown = typeof(Demo).GetMethod("Form_KeyDown", Private);
            Action<Keys> press = keys => keyDown.Invoke(null, new object[] { new KeyEventArgs(keys), form });
            var demo = new Demo();
            // The static handler is given the form as its sender; the Demo stored in Tag is set
            // before any key is pressed.
            form.Tag = demo;

            // Debug mode is still off here, so seeking has no effect and the time stays at 0.
            press(Keys.Right);
            Assert.Equal(0, player.Time, 2);

            typeof(Demo).GetField("_isDebugMode", Private).SetValue(demo, true);
            press(Keys.Right);
            press(Keys.Right | Keys.Control);
            press(Keys.Left | Keys.Shift);
            // Right, Ctrl+Right and Shift+Left together move the time to 5.9.
            Assert.Equal(5.9, player.Time, 2);
            // Ctrl+Shift+Left steps back by 0.1, giving 5.8.
            press(Keys.Left | Keys.Control | Keys.Shift);
            Assert.Equal(5.8, player.Time, 2);
            press(Keys.Left | Keys.Control);
            press(Keys.Left | Keys.Control);
            // Two Ctrl+Left presses from 5.8 end at 0.
            Assert.Equal(0, player.Time, 2);

            Assert.True(player.IsPaused);
            // Space toggles the paused state that the seeks left set.
            press(Keys.Space);
            Assert.False(player.IsPaused);
            press(Keys.Escape);
            Assert.True(form.IsDisposed);
            // Shutdown releases the manager that was attached to the shared player.
            manager.Shutdown();
        }

        [Fact]
        public void InputIsNormalisedToTheViewportAndKeysFollowTheWindow()
        {
            var form = new Form();
            var platform = new PlatformUserData(new FormsInputSource(form), new AudioManager(Log, IntPtr.Zero), null);
            // With a 200x100 viewport, the mouse at (50,25) maps to (50/200, 25/100) = (0.25,
            // 0.25).
            platform.resolution = vec2.make(200, 100);

            // Calling the protected On* methods raises the form's events directly, so the input
            // source sees them without real user input.
            typeof(Control).GetMethod("OnMouseMove", Private).Invoke(form, new object[] { new MouseEventArgs(MouseButtons.None, 0, 50, 25, 0) });
            typeof(Control).GetMethod("OnMouseDown", Private).Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 50, 25, 0) });
            typeof(Control).GetMethod("OnKeyDown", Private).Invoke(form, new object[] { new KeyEventArgs(Keys.A | Keys.Shift) });

            Assert.Equal("(0.25,0.25)", platform.input.mouse_pos.tostring());
            Assert.True(platform.input.is_right_mouse_down);
            Assert.False(platform.input.is_left_mouse_down);
            // Holding Shift does not hide the A key, and B, which was never pressed, reads as up.
            Assert.True(platform.input.is_key_down(Platform.Windows.LuaKeys.A));
            Assert.True(platform.input.is_key_up(Platform.Windows.LuaKeys.B));

            // Releasing the right button clears the flag that was set on press.
            typeof(Control).GetMethod("OnMouseUp", Private).Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 50, 25, 0) });
            Assert.False(platform.input.is_right_mouse_down);
        }

        [Fact]
        public void ScriptManagerRunsQueuedActionsBeforeTheFrameAndReleasesThemAtShutdown()
        {
            var manager = new ScriptManager(Log);
            manager.PrepareToManageScriptState(new[] { "?.lua" }, null);
            manager.AcceptNewCode("frames = 0");
            // run_frame is not defined yet, so the call returns false.
            Assert.False(manager.CallRunFrame());

            // The first call sets frames to 1 and returns true, and the second sets it to 2 and
            // returns false.
            manager.AcceptNewCode("function run_frame() frames = frames + 1; return frames < 2 end");
            var ran = 0;
            // The queued action runs exactly once, at the start of the next frame call.
            Assert.True(DemoPlayer.Instance.RequestPreFrameExecution(() => ran++));
            Assert.True(manager.CallRunFrame());
            Assert.Equal(1, ran);
            Assert.False(manager.CallRunFrame());

            manager.Shutdown();
            // After Shutdown, new pre-frame requests are refused.
            Assert.False(DemoPlayer.Instance.RequestPreFrameExecution(() => ran++));
        }

        [Fact]
        public void ScriptErrorsCarryTheirContextAndSyntaxErrorsNone()
        {
            var manager = new ScriptManager(Log);
            manager.PrepareToManageScriptState(new[] { "?.lua" }, null);

            // A syntax error throws, sets no execution context and logs exactly one error.
            Assert.Throws<StubbleScriptException>(() => manager.AcceptNewCode("function ("));
            Assert.Null(manager.CurrentExecutionContext);
            Assert.Single(_errors);

            manager.AcceptNewCode("function run_frame()\n\tlocal t = nil\n\treturn t.x\nend");
            var error = Assert.Throws<StubbleScriptException>(() => manager.CallRunFrame());
            var context = manager.CurrentExecutionContext;
            Assert.Same(error.ExecutionContext, context);
            Assert.Equal(3, context.Location.FromLine);
            // The caret line keeps the source's leading tab, so the carets stay aligned under the
            // code.
            Assert.StartsWith("\treturn t.x" + Environment.NewLine + "\t", context.MarkedSource);
            // The exception's text includes the full context text.
            Assert.Contains(context.ToString(), error.ToString());
            manager.Shutdown();
        }

        [Fact]
        public void SourceLocationShowsOnlyDefinedCoordinatesAndReadsItsContent()
        {
            // Coordinates print with the third constructor argument before the second, so
            // (3,5,4,9) prints as (3,4,5,9).
            Assert.Equal("a.lua(3,4,5,9)", new SourceLocation("a.lua", 3, 5, 4, 9).ToString());
            Assert.Equal("a.lua", new SourceLocation("a.lua", -1).ToString());
            // A -1 coordinate is left out of the text.
            Assert.Equal("a.lua(3,4,9)", new SourceLocation("a.lua", 3, -1, 4, 9).ToString());
            Assert.Equal("a.lua(3,4)", new SourceLocation("a.lua", 3, -1, 4).ToString());
            // The second argument is not shown when no third argument is given.
            Assert.Equal("a.lua(3)", new SourceLocation("a.lua", 3, 4).ToString());

            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "zero", "abcdefgh", "two" });
            string content;
            // On this three-line file, location (1,1,2,3) reads "cde" out of "abcdefgh".
            Assert.True(new SourceLocation(file, 1, 1, 2, 3).TryGetContent(out content));
            Assert.Equal("cde", content);
            // A location whose second line is below its first fails and leaves content null.
            Assert.False(new SourceLocation(file, 2, 1, 0).TryGetContent(out content));
            Assert.Null(content);
        }

        [Fact]
        public void ExecutionContextMarksTheSpanWithCarets()
        {
            var script = new Script();
            script.DoString("local a = 1\n\t\tx = 1");
            var code = script.GetSourceCode(script.SourceCodeCount - 1);

            // Tabs from the source line are copied into the marker line, so the carets fall under
            // the spanned columns.
            Assert.Equal("\t\tx = 1" + Environment.NewLine + "\t\t ^     ^", new ExecutionContext(new SourceLocation(code.Name, 2, 2, 3, 10), code, null).MarkedSource);
            Assert.Equal("local a = 1" + Environment.NewLine + "^^", new ExecutionContext(new SourceLocation(code.Name, 1, 1, 0, 1), code, null).MarkedSource);
            Assert.Equal("\t\tx = 1" + Environment.NewLine + "\t\t ^^", new ExecutionContext(new SourceLocation(code.Name, 2, 9, 3, 4), code, null).MarkedSource);
            var outside = new ExecutionContext(new SourceLocation(code.Name, 9), code, null);
            Assert.Null(outside.MarkedSource);
            Assert.Equal($"Location: {code.Name}(9){Environment.NewLine}", outside.ToString());
        }

        [Fact]
        public void VectorMaths()
        {
            var x = new vec3(1, 0, 0);
            var y = new vec3(0, 1, 0);
            // % is the cross product, * is the dot product (4+10+18 = 32), ~ is the length (a
            // 3-4-5 triangle), and ! normalises the vector.
            Assert.Equal(new vec3(0, 0, 1), x % y);
            Assert.Equal(32f, new vec3(1, 2, 3) * new vec3(4, 5, 6));
            Assert.Equal(5f, ~new vec3(3, 4, 0));
            // Normalising the zero vector returns zero instead of dividing by a zero length.
            Assert.Equal(vec3.zero(), !vec3.zero());
            Assert.True((!new vec3(3, 4, 0)).isAboutEqual(new vec3(0.6f, 0.8f, 0), 1e-6f));
            // A tolerance of 0 rejects even identical vectors, so the comparison is a strict
            // less-than.
            Assert.False(x.isAboutEqual(x, 0));
            Assert.Equal(new vec3(1, 2, 3), vec3.lerp(vec3.zero(), new vec3(2, 4, 6), 0.5f));

            // vec4 addition also sums w, so 1+0 gives 1.
            Assert.Equal("(5,7,9,1)", (vec4.make(1, 2, 3, 1) + vec4.make(4, 5, 6, 0)).tostring());
            // Scaling changes only x, y and z, and w stays 7.
            Assert.Equal("(2,4,6,7)", (2 * vec4.make(1, 2, 3, 7)).tostring());
            // cross3 and normalize3 work on x, y and z and keep the left operand's w.
            Assert.Equal("(0,0,1,5)", vec4.make(1, 0, 0, 5).cross3(vec4.make(0, 1, 0, 9)).tostring());
            Assert.Equal("(0.6,0.8,0,9)", vec4.make(3, 4, 0, 9).normalize3().tostring());
            Assert.Equal("(0,0)", vec2.zero().normalize2().tostring());
            Assert.Equal("(0.6,0.8)", vec2.make(3, 4).normalize2().tostring());
        }

        [Fact]
        public void LogsWriteEachLevel()
        {
            var file = Path.GetTempFileName();
            // The file is pre-filled with longer content, so the line count below shows that
            // FileLog replaces it instead of appending.
            File.WriteAllText(file, "an older and longer log" + Environment.NewLine + "with more lines" + Environment.NewLine + "than the new one");
            var fileLog = new FileLog(file);
            fileLog.Message("m");
            fileLog.Error("e");
            fileLog.Debug("d");
            fileLog.Dispose();
            // Writes after Dispose are dropped and never reach the file.
            fileLog.Message("dropped");
            var lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            // Each line ends with "] " and then the text, with an ERROR: or DEBUG: tag on those
            // two levels.
            Assert.EndsWith("] m", lines[0]);
            Assert.EndsWith("] ERROR: e", lines[1]);
            Assert.EndsWith("] DEBUG: d", lines[2]);

            var seen = new List<string>();
            // GenericLog sends each level to its own delegate, in the order the calls are made.
            ILog forward = new GenericLog(m => seen.Add("m" + m), e => seen.Add("e" + e), d => seen.Add("d" + d));
            forward.Message("1");
            forward.Error("2");
            forward.Debug("3");
            Assert.Equal(new[] { "m1", "e2", "d3" }, seen);

            var output = new StringWriter();
            var previous = Console.Out;
            // Console output is redirected so the written text can be compared, and the old writer
            // is restored even if the call throws.
            Console.SetOut(output);
            var color = Console.ForegroundColor;
            try
            {
                new ConsoleLog().Error("red");
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Equal("red" + Environment.NewLine, output.ToString());
            // The console colour used for the error is reset afterwards.
            Assert.Equal(color, Console.ForegroundColor);
        }
    }
}
