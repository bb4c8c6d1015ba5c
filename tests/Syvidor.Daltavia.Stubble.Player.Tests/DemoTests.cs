/*
 * Runs the built player on small Lua scripts, folders and zip archives, the way a user starts it,
 * and checks the exit code and the text the scripts print into the log. Each script sets
 * stubble.load_resource_and_render_loader, which is called until it returns false, and a global
 * run_frame, which is called each frame until it returns false. This lets a test control how many
 * loading steps and frames happen. Most tests go through PlayerProcess, which runs the exe in the
 * script's folder; the dump test instead calls Demo.Init in this process. The options used are -s,
 * which skips the launch dialog, -w, -dbg for demo.log, -dim for the render size, and -dump.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// The player's jobs, each run as a user starts it.
    /// </summary>
    public class DemoTests
    {
        /// <summary>
        /// Loading ends at once and run_frame returns true twice, so the third frame is the last.
        /// </summary>
        const string EndAfterThreeFrames = @"
stubble = { load_resource_and_render_loader = function() return false end }
local frames = 0
function run_frame() frames = frames + 1; return frames < 3 end
";

        [Fact]
        public void PlaysAScriptFromAFolderThroughBothPhases()
        {
            // helper.lua sits beside intro.lua so that require finds it in the script's folder.
            var dir = PlayerProcess.NewFolder(
                "helper.lua", "return { name = 'helper' }",
                "intro.lua", @"
local helper = require 'helper'
local loads = 0
stubble = { load_resource_and_render_loader = function() loads = loads + 1; return loads < 3 end }
local frames = 0
function run_frame()
    frames = frames + 1
    if frames == 2 then print('loads ' .. loads .. ' ' .. helper.name) end
    return frames < 3
end");

            // The loader returns true on its first two calls, so frame 2 should see loads 3; Good
            // bye! marks a normal shutdown after the frame phase.
            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "-dbg", "intro.lua");

            Assert.Equal(0, exitCode);
            Assert.Contains("loads 3 helper", log);
            Assert.Contains("Good bye!", log);
        }

        [Fact]
        public void PlaysADemoFromAnArchiveWithNamesIgnoringCase()
        {
            var dir = PlayerProcess.NewFolder();
            // Every name the script uses differs in case from its entry: Stubble_Dump.LUA for the
            // default script, Helper.lua for helper, Shaders/a.vert and A.FRAG for the shader
            // paths, and splash.png for SPLASH.png.
            using (var zip = ZipFile.Open(Path.Combine(dir, "demo.dat"), ZipArchiveMode.Create))
            {
                Add(zip, "Stubble_Dump.LUA", @"
local helper = require 'helper'
stubble = { load_resource_and_render_loader = function()
    local shader = Shader.makeFromFiles('shaders/A.vert', 'shaders/a.frag')
    local texture = Texture.makeFromFile('SPLASH.png')
    print('archive ' .. helper .. ' ' .. texture.width .. 'x' .. texture.height .. ' program ' .. tostring(shader.Program > 0))
    return false
end }
function run_frame() return false end");
                Add(zip, "Helper.lua", "return 'helper'");
                Add(zip, "Shaders/a.vert", "void main() { gl_Position = vec4(0.0); }");
                Add(zip, "Shaders/A.FRAG", "void main() { gl_FragColor = vec4(1.0); }");
                // launcher.txt inside the archive supplies the launch settings.
                Add(zip, "launcher.txt", "SkipDialog=yes");
                // A 5×3 PNG, so the script's texture reports 5x3.
                using (var stream = zip.CreateEntry("splash.png").Open())
                using (var bitmap = new Bitmap(5, 3))
                    bitmap.Save(stream, ImageFormat.Png);
            }

            // launcher.txt skips the dialog, so no -s is given.
            var (exitCode, log) = PlayerProcess.Run(dir, "-w", "-dbg", "demo.dat");

            Assert.Equal(0, exitCode);
            Assert.Contains("archive helper 5x3 program true", log);
        }

        [Fact]
        public void RendersFullscreenAtTheScreenSizeWithTheChosenRenderResolution()
        {
            // Unlike the windowed tests, no -w is passed here, so the test expects a fullscreen
            // run.
            var dir = PlayerProcess.NewFolder("stubble_dump.lua", @"
stubble = { load_resource_and_render_loader = function() return false end }
function run_frame()
    print('viewport ' .. platform.resolution.x .. 'x' .. platform.resolution.y .. ' render ' .. platform.render_resolution.x .. 'x' .. platform.render_resolution.y)
    return false
end");
            // The viewport is expected to match the primary screen, while the render target keeps
            // the -dim size of 960x540.
            var screen = Screen.PrimaryScreen.Bounds.Size;

            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-dim", "960", "540", "-dbg", "stubble_dump.lua");

            Assert.Equal(0, exitCode);
            Assert.Contains($"viewport {screen.Width}x{screen.Height} render 960x540", log);
        }

        [Fact]
        public void GivesTheScriptThePlatformApi()
        {
            var dir = PlayerProcess.NewFolder("demo.lua", @"
stubble = { load_resource_and_render_loader = function() print('loading paused ' .. tostring(platform.is_paused)); return false end }
local frames = 0
function run_frame()
    frames = frames + 1
    if frames == 1 then
        print('start ' .. tostring(platform:get_time_s() < 0.5) .. ' paused ' .. tostring(platform.is_paused) .. ' tool ' .. tostring(platform.is_in_demotool))
        print('viewport ' .. platform.resolution.x .. 'x' .. platform.resolution.y .. ' key ' .. tostring(platform.input:is_key_up(keys.A)))
        platform.beats_per_minute = 60
        platform:set_beat(10)
        local v = vec3.lerp(vec3.make(0, 0, 0), vec3.make(2, 4, 6), 0.5)
        print('beat ' .. math.floor(platform:get_time_s()) .. ' lerp ' .. v:tostring())
    end
    return frames < 3
end");

            // -dim 800 600 together with -w sets the window size, so platform.resolution reads
            // 800x600.
            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "-dim", "800", "600", "-dbg", "demo.lua");

            Assert.Equal(0, exitCode);
            Assert.Contains("loading paused true", log);
            // The first frame is expected to start under 0.5 s; is_paused is true only while
            // loading.
            Assert.Contains("start true paused false tool false", log);
            Assert.Contains("viewport 800x600 key true", log);
            // At 60 beats per minute, set_beat(10) puts the time at 10 s; lerp at 0.5 from (0,0,0)
            // to (2,4,6) gives (1,2,3).
            Assert.Contains("beat 10 lerp (1,2,3)", log);
        }

        [Fact]
        public void TimeFollowsTheSoundtrackAndPausesWithIt()
        {
            // Time comes from the one-second soundtrack. A seek to 0.5 s reads back under 0.6; a
            // seek to 10 s, past the end, leaves the time below 1. Once paused, the busy loop must
            // not move it.
            var dir = PlayerProcess.NewFolder("music.lua", @"
stubble = { load_resource_and_render_loader = function() print('loaded ' .. tostring(platform:load_soundtrack('music.wav'))); return false end }
function run_frame()
    platform:set_time_s(0.5)
    local moved = platform:get_time_s()
    platform:set_time_s(10)
    platform.is_paused = true
    local paused = platform:get_time_s()
    for i = 1, 100000 do end
    print('moved ' .. tostring(moved >= 0.5 and moved < 0.6) .. ' end ' .. tostring(paused < 1) .. ' held ' .. tostring(paused == platform:get_time_s()))
    return false
end");
            // One second of silent 8 kHz PCM.
            File.WriteAllBytes(Path.Combine(dir, "music.wav"), AudioManagerTests.WavBytes(8000));

            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "-dbg", "music.lua");

            Assert.Equal(0, exitCode);
            Assert.Contains("loaded true", log);
            Assert.Contains("moved true end true held true", log);
        }

        [Fact]
        public void ReportsAScriptErrorWithItsSourceAndShutsDown()
        {
            // x.y is nil, so the call fails in run_frame after hi is printed; the call's arguments
            // span two lines.
            var dir = PlayerProcess.NewFolder("broken.lua", @"
stubble = { load_resource_and_render_loader = function() return false end }
function run_frame()
    print('hi')
    local x = {}; x.y(1,
2)
    return true
end");

            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "-dbg", "broken.lua");

            // A script error still ends with exit code 0.
            Assert.Equal(0, exitCode);
            Assert.Contains("hi", log);
            // The call spans two lines, and the second is shorter than the first's start column.
            Assert.Contains("attempt to call a nil value", log);
            Assert.Contains("Callstack:", log);
            // The log quotes the failing source line and, after Code:, a caret marking the column.
            Assert.Contains("    local x = {}; x.y(1,", log);
            Assert.Contains("^", log.Substring(log.IndexOf("Code:")));
            Assert.Contains("Good bye!", log);
        }

        [Fact]
        public void RunsFromAFolderWithNoManagedLibraryAndThenItsDefaultScript()
        {
            // The exe is copied into a fresh folder with libwin32.so and its config but no DLLs.
            // No script is named, so the player must fall back to stubble_dump.lua there.
            var dir = PlayerProcess.NewFolder("stubble_dump.lua", EndAfterThreeFrames + "print('default script')");
            var exe = Path.Combine(dir, Path.GetFileName(PlayerProcess.ExePath));
            File.Copy(PlayerProcess.ExePath, exe);
            foreach (var standIn in new[] { "libwin32.so", "Syvidor.Daltavia.Stubble.Player.exe.config" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, standIn), Path.Combine(dir, standIn));

            // "-dim W H" ends the command line, so no value is taken as the input file.
            var (exitCode, log) = PlayerProcess.RunExe(exe, dir, "-s", "-w", "-dbg", "-dim", "640", "360");

            Assert.Equal(0, exitCode);
            Assert.Contains("default script", log);
            // After the run the folder still holds no DLL.
            Assert.DoesNotContain(Directory.GetFiles(dir), f => f.EndsWith(".dll"));
        }

        [Fact]
        public void DumpExtractsTheArchiveBesideItAndOnlyLogsAFailure()
        {
            // Runs Demo in this process: -dump extracts the archive's entries beside it, and Init
            // returns false, so nothing is played.
            var dir = PlayerProcess.NewFolder();
            var archive = Path.Combine(dir, "demo.dat");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                Add(zip, "stubble_dump.lua", "-- data");
            var shownBoxes = 0;
            // A Windows Forms timer ticks on this thread's message loop, which a modal message box
            // runs, so every 200 ms it closes and counts each open form.
            var closer = new Timer { Interval = 200 };
            closer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) { shownBoxes++; form.Close(); }
            };
            var previousDirectory = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is set for the bare demo.dat here and
            // restored in finally.
            Environment.CurrentDirectory = dir;
            try
            {
                closer.Start();
                // A bare name is beside the current directory.
                using (var demo = new Demo())
                    Assert.False(demo.Init(new[] { "-dump", "demo.dat" }));
                Assert.Equal("-- data", File.ReadAllText(Path.Combine(dir, "stubble_dump.lua")));
                // A successful dump shows exactly one message box.
                Assert.Equal(1, shownBoxes);

                // The file now exists, so the second extraction fails and is only logged.
                using (var demo = new Demo())
                    Assert.False(demo.Init(new[] { "-dbg", "-dump", archive }));
                Assert.Equal(1, shownBoxes);
                Assert.Contains("Failed to extract", File.ReadAllText(Path.Combine(dir, "demo.log")));
            }
            finally
            {
                closer.Dispose();
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        /// <summary>
        /// Disposing the writer closes the entry, which Create mode requires before the next entry
        /// is made.
        /// </summary>
        static void Add(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }
    }
}
