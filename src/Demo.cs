/*
 * Starts a script-driven demo. Command-line arguments choose between a Lua script on disk, a zip
 * data archive, or extracting that archive, and Init prepares the matching source before Run is
 * called. Run takes the display, resolution and fullscreen choice from a launch dialog, or from
 * launcher.txt and the flags. It then opens a window, loads the main script into a ScriptManager
 * and drives render phases until a phase returns false or the window closes. The shared DemoPlayer
 * singleton is the hub: its GetStream and ExistsStream delegates decide where the splash, settings
 * and script are read from. Dispose closes the archive and the log.
 */
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using Syvidor.Daltavia.Stubble.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static Platform.Windows.EnumerateDisplays;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// An instance owns the opened archive and the log, so it should be disposed after Run to close
    /// them.
    /// </summary>
    class Demo : IDisposable
    {
        private enum RunMode
        {
            RunFromFileSystem,
            RunFromArchive,
            ExtractData,
        }

        /// <summary>
        /// Lua-style module search pattern handed to the script manager; '?' stands for the
        /// required module name.
        /// </summary>
        static readonly string[] _stubbleScriptLoaderModulePaths = {
            "?.lua",
        };

        /// <summary>
        /// Candidate sizes offered besides the display's own, half and quarter sizes; GetDisplays
        /// keeps only those strictly smaller than the display in both dimensions.
        /// </summary>
        static readonly Size[] ResolutionOptions =
        {
            new Size(3840, 2160), // 4k UHD
            new Size(3200, 1800),
            new Size(2560, 1440),
            new Size(1920, 1080),
            new Size(1600, 900),
            new Size(1280, 720),
            new Size(960, 540),
            new Size(640, 360)
        };

        /// <summary>
        /// Starts as a console log; -dbg swaps in a file log, so anything logged before that option
        /// is parsed goes to the console.
        /// </summary>
        private ILog _log = new ConsoleLog();

        /// <summary>
        /// Defaults to RunFromFileSystem, the first enum member, until an argument changes it; Init
        /// relies on that default to try the default script first.
        /// </summary>
        RunMode _runMode;

        string _archivePath;
        string _scriptPath;
        bool _skipSettingsDialog;
        /// <summary>
        /// Null when -w is not given, which both the dialog default and the skip path read as
        /// fullscreen; -w makes the expression !_runWindowed ?? true evaluate to false.
        /// </summary>
        bool? _runWindowed;
        bool _isDebugMode;
        /// <summary>
        /// Static because the static GetDisplays reads it; set by -dim and put first in every
        /// display's resolution list.
        /// </summary>
        static Size? _customRenderSize;

        /// <summary>
        /// Set only in archive mode; whether it is null also tells InitializeDemoState which script
        /// name to read.
        /// </summary>
        ZipArchive _archive;
        /// <summary>
        /// Stays null for file-system runs and is passed as is to the script manager.
        /// </summary>
        ScriptLoaderBase _scriptLoader;

        private static DemoPlayer Player
        {
            get
            {
                return DemoPlayer.Instance;
            }
        }

        /// <summary>
        /// Extracted afresh from the running executable on each access; null when extraction fails,
        /// so callers check before use.
        /// </summary>
        private Icon ApplicationIcon
        {
            get
            {
                Icon result = null;
                try
                {
                    result = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                }
                catch (Exception e)
                {
                    _log.Error($"Could not load application icon: {e}");
                }
                return result;
            }
        }

        private static string DemoTitle
        {
            get
            {
                // Falls back to a fixed title when the entry assembly has no title attribute.
                return GetAttributeOrDefault<AssemblyTitleAttribute>()?.Title ?? "Syvidor Stubble™";
            }
        }

        private static string Copyright
        {
            get
            {
                return GetAttributeOrDefault<AssemblyCopyrightAttribute>()?.Copyright ?? $"Copyright ©  {GetDemoYear()} Syvidor";
            }
        }

        /// <summary>
        /// Returns true only when a script or archive was found and its loading source prepared. A
        /// failed prerequisite check, an invalid input path, a missing file or a -dump extraction
        /// all yield false.
        /// </summary>
        public bool Init(string[] args)
        {
            if (!TestPrerequisites())
            {
                return false;
            }

            if (ProcessArguments(args))
            {
                Debug("In demo init");
                // No input file was named, so this is still the default mode with no script path.
                // Try the default script in the player directory, and fall back to the default
                // archive if that script is absent.
                if (_runMode == RunMode.RunFromFileSystem && _scriptPath == null)
                {
                    EnsureThatScriptPathIsSet();

                    if (!File.Exists(_scriptPath))
                    {
                        _runMode = RunMode.RunFromArchive;
                        EnsureThatArchivePathIsSet();
                    }
                }

                switch (_runMode)
                {
                    case RunMode.RunFromArchive:
                        Debug($"Trying to run from archive {_archivePath}.");
                        if (TryGetZipArchivePath())
                        {
                            PrepareLoadingFromZipArchive();
                            Debug("Success!");
                            return true;
                        }
                        break;
                    case RunMode.RunFromFileSystem:
                        Debug($"Trying to run from file system with script {_scriptPath}.");
                        if (TryGetStubbleScriptPath())
                        {
                            PrepareLoadingFromFilesystem();
                            Debug("Success!");
                            return true;
                        }
                        break;
                    case RunMode.ExtractData:
                        Debug($"Extracting archive {_archivePath}");
                        // Extraction is the whole job in this mode, so false is returned even on
                        // success and nothing is prepared for rendering.
                        ExtractArchive();
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when the demo ran or the settings dialog was cancelled, and 1 after logging
        /// any exception. Settings and splash are read through DemoPlayer's stream delegates, which
        /// Init points at the archive in archive mode.
        /// </summary>
        public int Run()
        {
            try
            {
                SettingsChoice selectedChoice;
                if (GetRenderSettings(out selectedChoice))
                {
                    LaunchDemo(selectedChoice);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                // A little obvious, but helps to "signal" a problem with the starter, when executed from commandline or shellscript.
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Forces a garbage collection and waits for finalizers, then closes the archive. The log
        /// is disposed only if its runtime type implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            Debug("Disposing demo...");

            GC.Collect();
            GC.WaitForPendingFinalizers();

            _archive?.Dispose();
            _archive = null;

            (_log as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Scans options in order. Only the final argument, when it is not itself a recognized
        /// option, is taken as the input file and decides the run mode; unrecognized arguments
        /// elsewhere are ignored. Example: '-w -s intro.lua' sets windowed mode, skips the dialog
        /// and selects file-system mode with intro.lua.
        /// </summary>
        private bool ProcessArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // -dump stops parsing, so later options are not applied. If anything follows it,
                // the last argument becomes the archive path; otherwise the default demo.dat is
                // used.
                if (arg == "-dump")
                {
                    _runMode = RunMode.ExtractData;
                    if (i + 1 != args.Length)
                    {
                        // dump is only followed by path if we actually specified it
                        _archivePath = args.Last();
                    }
                    EnsureThatArchivePathIsSet();
                    return true;
                }
                else if (arg == "-s")
                {
                    _skipSettingsDialog = true;
                }
                else if (arg == "-w")
                {
                    _runWindowed = true;
                }
                else if (arg == "-dim")
                {
                    int x, y;
                    // Both values after "-dim" must parse as integers, otherwise the option is
                    // ignored. Parsed values are skipped, so they are never taken as the input file.
                    if ((i + 2) < args.Length && int.TryParse(args[i + 1], out x) && int.TryParse(args[i + 2], out y))
                    {
                        _customRenderSize = new Size(x, y);
                        i += 2;
                    }
                }
                else if (arg == "-dbg")
                {
                    // Debug mode logs to demo.log and, through the form's Tag, enables the seek
                    // and pause keys in Form_KeyDown.
                    _log = new FileLog("demo.log");
                    _isDebugMode = true;
                }
                else if ((i + 1) == args.Length)
                {
                    // The input file's check decides the whole parse result, so an invalid path
                    // makes Init fail.
                    return ProcessInputFile(arg);
                }
            }
            return true;
        }

        private bool ProcessInputFile(string path)
        {
            // Empty or whitespace-only paths, and paths containing any character from
            // Path.GetInvalidPathChars, are rejected before any file access.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                _log.Error($"Invalid path: '{path}'.");
                return false;
            }

            // Any extension other than .lua (compared case-insensitively) is treated as a zip
            // archive, so both 'demo.dat' and 'x.zip' select archive mode.
            if (IsLuaFile(path))
            {
                _runMode = RunMode.RunFromFileSystem;
                _scriptPath = path;
            }
            else
            {
                _runMode = RunMode.RunFromArchive;
                _archivePath = path;
            }

            return true;
        }

        /// <summary>
        /// Fills in the default archive path if needed and reports, with an error log, whether the
        /// file exists; the archive is not opened here.
        /// </summary>
        private bool TryGetZipArchivePath()
        {
            EnsureThatArchivePathIsSet();

            if (!File.Exists(_archivePath))
            {
                _log.Error($"Could not find data file {_archivePath}.");
                return false;
            }

            return true;
        }

        private void EnsureThatArchivePathIsSet()
        {
            if (_archivePath == null)
            {
                _archivePath = Path.Combine(DemoPlayer.Instance.PlayerDirectory, "demo.dat");
            }
        }

        private bool TryGetStubbleScriptPath()
        {
            EnsureThatScriptPathIsSet();

            if (!File.Exists(_scriptPath))
            {
                _log.Error($"Couldn't find demo script at {_scriptPath}.");
                return false;
            }

            return true;
        }

        private void EnsureThatScriptPathIsSet()
        {
            if (_scriptPath == null)
            {
                _scriptPath = Path.Combine(Player.PlayerDirectory, "stubble_dump.lua");
            }
        }

        /// <summary>
        /// Opens the archive read-only and keeps it open for the demo's lifetime until Dispose
        /// closes it. The player's stream delegates then resolve every resource path against the
        /// archive's entries.
        /// </summary>
        private void PrepareLoadingFromZipArchive()
        {
            _archive = ZipFile.OpenRead(_archivePath);
            _scriptLoader = new DemoScriptLoader(_archive);

            // The lambdas read the _archive field when they are called, so they depend on it
            // staying open and non-null until rendering ends.
            DemoPlayer.Instance.GetStream = path => GetStreamFromZip(_archive, path);
            DemoPlayer.Instance.ExistsStream = path => ExistsStreamInZip(_archive, path);
        }

        private void PrepareLoadingFromFilesystem()
        {
            // Moonsharp does not allow us to get the originating path for a Lua call
            // so we have to switch to the script folder before running Moonsharp.
            var scriptDirectory = Path.GetDirectoryName(Path.GetFullPath(_scriptPath));
            // The later script read in InitializeDemoState passes only the file name, which
            // resolves against this directory.
            Directory.SetCurrentDirectory(scriptDirectory);
        }


        private void ExtractArchive()
        {
            try
            {
                // Files are extracted beside the archive. ZipFile.ExtractToDirectory throws if an
                // extracted file already exists, which ends in the logged error rather than the
                // message box.
                ZipFile.ExtractToDirectory(_archivePath, System.IO.Path.GetDirectoryName(Path.GetFullPath(_archivePath)));
                MessageBox.Show("Data extraction successful!", "Stubble");
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to extract '{_archivePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the window, loads the script, then runs two phases with the same loop. Each
        /// iteration wraps one phase callback in StartRendering and EndRendering at the window's
        /// client size, then pumps window messages. A phase ends when its callback returns false or
        /// the window is closed; in every case the finally block shuts down the script manager and
        /// the player.
        /// </summary>
        private void LaunchDemo(SettingsChoice choice)
        {
            Debug("About to launch demo.");

            var demoForm = DisplayEngineWindow(choice);

            var scriptManager = InitializeDemoState(demoForm);

            bool keepLaunching = true;
            Player.RenderWidth = choice.Resolution.Width;
            Player.RenderHeight = choice.Resolution.Height;
            Player.RenderScale = new SizeF(Player.RenderWidth / demoForm.ClientSize.Width,
                                           Player.RenderHeight / demoForm.ClientSize.Height);
            // Phase one calls the script's loader function until it reports completion; phase two
            // calls the per-frame script function until it returns false.
            Func<bool>[] renderPhases = {
                    () => LoadResourceAndRender(scriptManager),
                    () => scriptManager.CallRunFrame()
                };

            try
            {

                foreach (var renderer in renderPhases)
                {
                    Debug($"Starting render phase {Array.IndexOf(renderPhases,renderer)+1} of {renderPhases.Length}...");
                    // Closing the window, via Escape or the close button, disposes the form. That
                    // stops this phase and, because the same check guards it, skips the next phase
                    // too.
                    while (demoForm.IsHandleCreated && !demoForm.IsDisposed && keepLaunching)
                    {
                        
                        Player.StartRendering(demoForm.ClientSize.Width, demoForm.ClientSize.Height,true);

                        keepLaunching = renderer();

                        Player.EndRendering();

                        // DoEvents lets key presses and window closing be processed between
                        // frames, since this loop runs on the UI thread without Application.Run.
                        Application.DoEvents();
                    }
                    // Between phases keepLaunching is reset so the second phase starts at all, and
                    // the platform time is zeroed so the frame phase starts at time zero.
                    if (renderer != renderPhases.Last())
                    {
                        keepLaunching = true;
                        Player.PlatformUserData.time_s = 0;
                    }
                }

            }
            catch (Exception ex)
            {
                _log.Error($"Error while launching demo: {ex}");
            }
            finally
            {
                _log.Message("Shutting down...");

                scriptManager.Shutdown();
                Player.Shutdown();

                _log.Message("Good bye!");
            }
        }

        /// <summary>
        /// Calls load_resource_and_render_loader in the script's global stubble table; a true
        /// result keeps the loader phase running. On the first false the player is unpaused and
        /// audio starts, just as the frame phase begins.
        /// </summary>
        private bool LoadResourceAndRender(ScriptManager scriptManager)
        {
            var result = scriptManager.GetGlobalTable("stubble")
                                      .Get("load_resource_and_render_loader")
                                      .Function
                                      .Call()
                                      .Boolean;
            if (!result)
            {
                Player.IsPaused = false;
                Player.AudioManager.Play();
            }
            return result;
        }

        /// <summary>
        /// Initializes the player with the script manager, log and form input, then sets up
        /// rendering. The module loader is registered before the main script is accepted, and audio
        /// is initialized last.
        /// </summary>
        private ScriptManager InitializeDemoState(Form form)
        {
            var scriptManager = new ScriptManager(_log);

            Player.Initialize(scriptManager, _log, new FormsInputSource(form));
            Player.InitializeRendering();

            scriptManager.PrepareToManageScriptState(_stubbleScriptLoaderModulePaths, _scriptLoader);

            // Read through the player's GetStream delegate. In archive mode this is always the
            // entry stubble_dump.lua, whatever name was on the command line; in file-system mode
            // it is the script's file name relative to the current directory.
            var fileContent = GetStream(_archive == null ? Path.GetFileName(_scriptPath) : "stubble_dump.lua").ReadAllTextAndDispose();

            scriptManager.AcceptNewCode(fileContent);

            Player.AudioManager.Initialize();

            return scriptManager;
        }

        private Form DisplayEngineWindow(SettingsChoice choice)
        {
            var displayInfo = choice.DisplayInfo;

            // If we are in fullscreen mode, force the window to use the full screen size.
            // Otherwise the user-chosen resolution.
            Size clientSize = choice.IsFullscreen ? displayInfo.ScreenSize : choice.Resolution;

            // Centers the client area on the chosen display. On a 1920x1080 display at left 0, a
            // 1280x720 window gets X = 0 + (1920 - 1280) / 2 = 320 and Y = (1080 - 720) / 2 = 180.
            int windowX = displayInfo.ScreenArea.left + ((displayInfo.ScreenWidth - clientSize.Width) / 2);
            int windowY = displayInfo.ScreenArea.top + ((displayInfo.ScreenHeight - clientSize.Height) / 2);

            Form form = new Form
            {
                ClientSize = clientSize,
                Text = DemoTitle,
                BackColor = Color.Black,
                FormBorderStyle = choice.IsFullscreen ? FormBorderStyle.None : FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.Manual,
                Left = windowX,
                Top = windowY,
                TopMost = choice.IsFullscreen,
            };

            var icon = ApplicationIcon;
            if (icon != null)
            {
                form.Icon = icon;
                form.ShowIcon = true;
            }
            form.KeyDown += (s, e) => Form_KeyDown(e, form);
            // The Tag lets the static key handler reach this instance's debug flag.
            form.Tag = this;
            form.Show();
            if (choice.IsFullscreen)
            {
                Platform.Windows.WindowsAPI.ShowCursor(0);
            }
            return form;
        }

        /// <summary>
        /// Escape closes the window in any mode. With -dbg, Left and Right seek the player's time
        /// by 1.0, by 5.0 with Ctrl or by 0.1 with Shift, never going below 0. Shift wins when both
        /// modifiers are held because it is checked last. Space toggles pause.
        /// </summary>
        private static void Form_KeyDown(KeyEventArgs e, Form form)
        {
            if (e.KeyCode == Keys.Escape)
            {
                form.Close();
            }

            if ((form.Tag as Demo)?._isDebugMode ?? false)
            {
                double scale = 1.0;
                if (e.Control) scale = 5.0;
                if (e.Shift) scale = 0.1;

                switch (e.KeyCode)
                {
                    case Keys.Escape:
                        form.Close();
                        break;
                    case Keys.Left:
                        DemoPlayer.Instance.Time = Math.Max(0, (DemoPlayer.Instance.Time - scale));
                        break;
                    case Keys.Right:
                        DemoPlayer.Instance.Time += scale;
                        break;
                    case Keys.Space:
                        Player.IsPaused = !Player.IsPaused;
                        break;
                }
            }
        }

        private static Stream GetStreamFromZip(System.IO.Compression.ZipArchive archive, string path)
        {
            return archive.GetStream(path);
        }

        private static bool ExistsStreamInZip(System.IO.Compression.ZipArchive archive, string path)
        {
            return archive.GetEntryIgnoreCase(path) != null;
        }

        /// <summary>
        /// Goes through the player's delegate, so the same call works for archive and file-system
        /// runs.
        /// </summary>
        private static Stream GetStream(string filepath)
        {
            return DemoPlayer.Instance.GetStream(filepath);
        }

        private void Debug(string text)
        {
            _log.Debug(text);
        }

        /// <summary>
        /// Array.Empty serves as a probe for a recent enough framework. When it is missing, the
        /// user may choose to open a download page, and Init fails either way.
        /// </summary>
        private static bool TestPrerequisites()
        {
            if (typeof(Array).GetMethod("Empty") == null)
            {
                if (MessageBox.Show("The .NET framework 4.6.1 is not installed. Do you want to install it now? Clicking yes will open the download site in your browser.", DemoTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start("https://www.microsoft.com/en-us/download/details.aspx?id=49981");
                }
                return false;
            }
            return true;
        }

        private static bool IsLuaFile(string path)
        {
            return Path.GetExtension(path).Equals(".lua", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a 1920x1080 display the list starts as 1920x1080, 960x540 and 480x270. The options
        /// then add 1600x900, 1280x720 and 640x360; 1920x1080 is not strictly smaller and 960x540
        /// is already present. Sorting gives 1920x1080, 1600x900, 1280x720, 960x540, 640x360,
        /// 480x270.
        /// </summary>
        private static IEnumerable<DisplayInformation> GetDisplays()
        {
            var displayInfo = Platform.Windows.EnumerateDisplays.GetDisplayInfo();
            foreach (var display in displayInfo)
            {
                var resolutions = new List<Size>();

                // Always include the default resolution first, and then some common ones
                int defaultWidth = display.ScreenWidth;
                int defaultHeight = display.ScreenHeight;
                resolutions.Add(new Size(defaultWidth, defaultHeight));
                resolutions.Add(new Size(defaultWidth / 2, defaultHeight / 2));
                resolutions.Add(new Size(defaultWidth / 4, defaultHeight / 4));
                foreach (var resolution in ResolutionOptions)
                {
                    if
                    (
                        resolution.Width < defaultWidth && resolution.Height < defaultHeight &&
                        !resolutions.Exists(value => value == resolution)
                    )
                    {
                        resolutions.Add(resolution);
                    }
                }

                // Largest first: descending by width, then by height when widths are equal.
                resolutions.Sort (delegate(Size left, Size right)
                {
                    if (right.Width.CompareTo(left.Width) == 0)
                        return right.Height.CompareTo(left.Height);
                    return right.Width.CompareTo(left.Width);
                });

                // The -dim size goes first without a duplicate check, so it is the default entry
                // and the size used when the dialog is skipped.
                if (_customRenderSize.HasValue)
                {
                    resolutions.Insert(0, _customRenderSize.Value);
                }

                yield return new DisplayInformation
                {
                    DisplayInfo = display,
                    Resolutions = resolutions,
                };
            }
        }

        /// <summary>
        /// Returns false only when the dialog is closed without confirming, in which case Run
        /// launches nothing.
        /// </summary>
        private bool GetRenderSettings(out SettingsChoice choice)
        {
            choice = null;

            var viewModel = new LaunchDialogViewModel(GetDisplays())
            {
                Copyright = Copyright,
                DemoTitle = DemoTitle,
                Fullscreen = !_runWindowed ?? true,
                SplashStream = GetSplashStreamOrDefault(),
                ApplicationIcon = ApplicationIcon,
            };

            var launcherSettings = GetLauncherSettings();
            string launchButtonText;
            if (launcherSettings.TryGetValue("LaunchButtonText", out launchButtonText))
            {
                viewModel.LaunchButtonText = launchButtonText;
            }

            // The presence of the SkipDialog key is enough; its value is never read.
            bool skipDialogByManifest = launcherSettings.ContainsKey("SkipDialog");

            if (_skipSettingsDialog || skipDialogByManifest)
            {
                // When the dialog is skipped, an attached debugger forces windowed mode; otherwise
                // it is fullscreen unless -w was given. The first display and its first resolution
                // are used.
                var fullscreen = !System.Diagnostics.Debugger.IsAttached && (!_runWindowed ?? true);

                // The splash stream is only for the dialog, so here it is disposed unused, and in
                // the other branch after the dialog closes.
                viewModel.SplashStream?.Dispose();
                var display = viewModel.AllDisplays.First();
                var displayInfo = display.DisplayInfo;
                choice = new SettingsChoice(display.Resolutions.First(), displayInfo, fullscreen);
                return true;
            }
            else
            {
                var dialog = new LaunchDialog
                {
                    DataContext = viewModel,
                };
                var dialogResult = dialog.ShowDialog();
                viewModel.SplashStream?.Dispose();
                // ShowDialog returns a nullable bool, and null counts as a cancel.
                if (dialogResult ?? false)
                {
                    var displayInfo = viewModel.SelectedDisplay.DisplayInfo;
                    choice = new SettingsChoice(viewModel.SelectedResolution, 
                                                displayInfo, 
                                                viewModel.Fullscreen);
                    return true;
                }
            }
            return false;
        }

        private static Stream GetSplashStreamOrDefault()
        {
            var player = DemoPlayer.Instance;
            if (player.ExistsStream("splash.png"))
            {
                return player.GetStream("splash.png");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the optional launcher.txt through the player's streams. The split drops blank
        /// lines, and a missing file yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> GetLauncherSettings()
        {
            var dict = new Dictionary<string, string>();
            var player = DemoPlayer.Instance;
            if (player.ExistsStream("launcher.txt"))
            {
                var lines = player.GetStream("launcher.txt").ReadAllTextAndDispose()
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    AddToDictionary(dict, line);
                }
            }
            return dict;
        }

        /// <summary>
        /// Splits at the first '=' only, so values may contain '='. Lines with no '=', or starting
        /// with one, are skipped, and later keys overwrite earlier ones. Example: '
        /// LaunchButtonText = Start now ' gives the key 'LaunchButtonText' and the value 'Start
        /// now'.
        /// </summary>
        private static void AddToDictionary(Dictionary<string, string> target, string line)
        {
            int equalsPos = line.IndexOf('=');
            if (equalsPos > 0)
            {
                string key = line.Substring(0, equalsPos).Trim();
                string value = line.Substring(1 + equalsPos).Trim();

                target[key] = value;
            }
        }

        private static TAttribute GetAttributeOrDefault<TAttribute>() where TAttribute : Attribute
        {
            return Assembly.GetEntryAssembly().
                            GetCustomAttributes(typeof(TAttribute)).
                            OfType<TAttribute>().
                            FirstOrDefault();
        }

        /// <summary>
        /// Tries the linker timestamp in the executable header, then the file's last write time,
        /// then the current year, swallowing each failure in turn.
        /// </summary>
        private static string GetDemoYear()
        {
            var assembly = Assembly.GetEntryAssembly();
            try
            {
                var linkerDate = GetLinkerDateTime(assembly);
                return linkerDate.Year.ToString();

            }
            catch
            {
                try
                {
                    var localFilePath = new Uri(assembly.CodeBase).LocalPath;
                    var lastWrite = File.GetLastWriteTime(localFilePath);

                    return lastWrite.Year.ToString();
                }
                catch
                {
                    return DateTime.Now.Year.ToString();
                }
            }
        }

        /// <summary>
        /// Reads the PE header: offset 60 holds the header's position, and the link timestamp, in
        /// seconds since 1970 UTC, sits 8 bytes into that header. The result is converted to local
        /// time.
        /// </summary>
        private static DateTime GetLinkerDateTime(Assembly assembly)
        {
            IntPtr p = Marshal.GetHINSTANCE(assembly.ManifestModule);
            // GetHINSTANCE returns -1 for a module without an HINSTANCE; throwing here sends
            // GetDemoYear to its next fallback.
            if (p == (IntPtr)(-1))
            {
                throw new Exception("Failed to get HINSTANCE.");
            }

            const int peHeaderOffset = 60;
            const int linkerDateStart = 8;
            int offset = Marshal.ReadInt32(p, peHeaderOffset);
            int secondsSince1970 = Marshal.ReadInt32(p, offset + linkerDateStart);

            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(epoch.AddSeconds(secondsSince1970), TimeZoneInfo.Local);
        }
    }
}
