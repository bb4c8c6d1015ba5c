/*
 * Holds the single demo player, which connects a script manager to audio, input and rendering.
 * Initialize must run first: it creates the AudioManager and PlatformUserData, registers them and
 * the Lua-facing types with the script manager, and routes GL debug output into the log. Most
 * timing, pause and resolution properties read and write straight through to PlatformUserData, so
 * they need Initialize to have run. Each frame calls StartRendering, which creates the render
 * device if needed and sizes and clears the viewport, and then EndRendering, which swaps buffers
 * and counts the frame. File access goes through the GetStream and ExistsStream delegates, which
 * read from disk by default.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

using OpenGL;

using Un4seen.Bass;

// MoonSharp is an interpreter library for the Lua language.
using MoonSharp.Interpreter;

using Syvidor.Daltavia.Stubble.Lua.Renderer;
using Syvidor.Daltavia.Stubble.Services;

using __platform = Platform.Windows;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// Class to setup and run Stubble demo. 
    /// </summary>
    [ComVisible(false)]
    public class DemoPlayer
    {
        /// <summary>
        /// Shapes of the replaceable file lookups; the disk defaults resolve a relative path
        /// against the current directory.
        /// </summary>
        public delegate bool ExistsStreamDelegate(string relativePath);
        public delegate Stream GetStreamDelegate(string relativePath);

        #region Readonly instance

        /// <summary>
        /// Created once along with the type; the constructor is private, so this is the only
        /// instance.
        /// </summary>
        public static DemoPlayer Instance { get; } = new DemoPlayer();

        #endregion

		#region Properties

        public AudioManager AudioManager { get; private set; }

        public PlatformUserData PlatformUserData { get; private set; }

	    /// <summary>
	    /// False before InitializeRendering or StartRendering has built a device, and false again
	    /// after Shutdown.
	    /// </summary>
	    public bool CanRender => _dev != null;

	    public bool IsPaused
	    {
		    get { return PlatformUserData.is_paused; }
		    set { if (PlatformUserData.is_paused != value) PlatformUserData.is_paused = value; }
	    }

	    public double Time
	    {
		    get { return PlatformUserData.get_time_s(); }
		    set { PlatformUserData.set_time_s(value); }
	    }

	    public double Beat
	    {
		    get { return PlatformUserData.get_beat(); }
		    set { PlatformUserData.set_beat(value); }
	    }

	    public double BeatsPerMinute
	    {
		    get { return PlatformUserData.beats_per_minute; }
		    set { PlatformUserData.beats_per_minute = value; }
	    }

	    public float PlaybackTempoInPercent
	    {
            get { return AudioManager.PlaybackTempoInPercent; }
            set { AudioManager.PlaybackTempoInPercent = value; }
	    }

	    public float ViewportWidth
	    {
		    get { return PlatformUserData.resolution.x; }
		    set { PlatformUserData.resolution.x = value; }
	    }

	    public float ViewportHeight
	    {
		    get { return PlatformUserData.resolution.y; }
		    set { PlatformUserData.resolution.y = value; }
	    }

	    public float RenderWidth
	    {
		    get { return PlatformUserData.render_resolution.x; }
		    set { PlatformUserData.render_resolution.x = value; }
	    }

	    public float RenderHeight
	    {
		    get { return PlatformUserData.render_resolution.y; }
		    set { PlatformUserData.render_resolution.y = value; }
	    }

	    /// <summary>
	    /// StartRendering multiplies the viewport size by this outside the demo tool; at its
	    /// default of 0 by 0 the render size becomes 0 by 0.
	    /// </summary>
	    public SizeF RenderScale { get; set; }

	    public ILog Log => _log;

	    /// <summary>
	    /// Directory of the entry assembly's file, taken from its CodeBase URI turned into a local
	    /// path.
	    /// </summary>
	    public string PlayerDirectory => Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath);

	    public GetStreamDelegate GetStream { get; set; }

	    public ExistsStreamDelegate ExistsStream { get; set; }

	    public ExecutionContext ScriptExecutionContext => _getScriptExecutionContext();

        /// <summary>
        /// Get current frame number.
        /// </summary>
        public int FrameCounter => _frameCounter;

        public event Action<Action> PreFrameExecutionRequested;

		#endregion

		#region Attributes

		__platform.RenderDevice _dev;
		ILog _log;
		IntPtr _renderWindowHandle;
		int _frameCounter;

		/// <summary>
		/// Starts as a lambda that returns null, so reading ScriptExecutionContext before
		/// Initialize gives null instead of failing.
		/// </summary>
		Func<ExecutionContext> _getScriptExecutionContext = () => null;

		#endregion

		#region Constructor

		private DemoPlayer()
        {
            GetStream = GetFileStreamFromDisk;
            ExistsStream = ExistsFileStream;
        }

		#endregion

        public bool Initialize(ScriptManager scriptManager, ILog log, IInputSource inputSource, IDaltavia daltavia = null)
        {
            _log = log;
            // Stored for creating the render device later; a zero handle makes
            // EnsureRenderDeviceIsValid throw.
            _renderWindowHandle = inputSource.WindowHandle;

            AudioManager = new AudioManager(log, _renderWindowHandle);
            // Built from the AudioManager created just above, and it must exist before the script
            // manager registration below.
            PlatformUserData = new PlatformUserData(inputSource, AudioManager, daltavia);

            RegisterUserDataWith(scriptManager);
            scriptManager.PlatformUserData = PlatformUserData;
            _getScriptExecutionContext = () => scriptManager.CurrentExecutionContext;

            // Subscribes again on each call, so calling Initialize twice logs every GL debug
            // message twice.
            GL.DebugOutputSent += GL_DebugOutputSent;

            return true;
        }

        public void InitializeRendering()
        {
            // Any existing device is disposed first, so this yields a new device for the stored
            // window handle.
            EnsureRenderDeviceIsDisposed();
            EnsureRenderDeviceIsValid();
        }

        public void Shutdown() => EnsureRenderDeviceIsDisposed();

        public void StartRendering(int viewportWidth, int viewportHeight, bool renderOk = true)
        {
            EnsureRenderDeviceIsValid();

            ViewportWidth = viewportWidth;
            ViewportHeight = viewportHeight;

            // Inside the demo tool the render size equals the viewport. Otherwise it is scaled: a
            // 1920x1080 viewport with RenderScale 0.5 by 0.5 gives 960x540.
            if (PlatformUserData.is_in_demotool)
            {
                RenderWidth = viewportWidth;
                RenderHeight = viewportHeight;
            }
            else
            {
                RenderWidth = viewportWidth * RenderScale.Width;
                RenderHeight = viewportHeight * RenderScale.Height;
            }

            // The device's context is made current before any GL call, so the viewport and clear
            // apply to this window.
            _dev.MakeCurrent();

            GL.Viewport(0, 0, viewportWidth, viewportHeight);
            // Clears to black when renderOk is true and to solid red otherwise, so a failed frame
            // shows as red.
            GL.ClearColor(renderOk ? 0f : 1f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.ColorBufferBit);
        }

        public void EndRendering()
        {
            // The counter is raised atomically after the swap, so FrameCounter counts the frames
            // that were presented.
            _dev.SwapBuffers();

            // Increment a frame counter.
            System.Threading.Interlocked.Increment(ref _frameCounter);
        }

        public IEnumerable<string> GetPlayerSpecificReferencedAssemblies(string assembliesDir)
        {
            // For example, "plugins" becomes plugins\Syvidor.Daltavia.Stubble.Player.exe.
            return (new[] { "Syvidor.Daltavia.Stubble.Player.exe" }).Select(asm => Path.Combine(assembliesDir, asm));
        }

	    public IEnumerable<string> GetPlayerSpecificReferencedFiles(string assembliesDir)
	    {
            return (new[] { "bass.dll" }).Select(asm => Path.Combine(assembliesDir, asm));
        }

        public bool RequestPreFrameExecution(Action action)
        {
            // The event is copied to a local so that a handler removed between the check and the
            // call does not cause a null invocation. The method returns false when no handler is
            // attached, meaning the action was not passed on.
            var handler = PreFrameExecutionRequested;
            if (handler != null)
            {
                handler(action);
                return true;
            }
            return false;
        }

		#region Private Methods

		Stream GetFileStreamFromDisk(string relativePath) => File.OpenRead(relativePath);

		bool ExistsFileStream(string relativePath) => File.Exists(relativePath);

		/// <summary>
		/// Registers PlatformUserData under the name platform. It then registers the math and
		/// graphics types with no name or instance, GL and the key table as statics named gl and
		/// keys, and IDaltavia and LuaInputSource by type.
		/// </summary>
		void RegisterUserDataWith(ScriptManager scriptManager)
        {
            // register global objects
            scriptManager.RegisterUserdataType(PlatformUserData.GetType(), "platform", PlatformUserData);

            // register user data
            new[]
            {
                typeof(vec2), typeof(vec3), typeof(vec4), typeof(mat4), typeof(quaternion),
                typeof(Mesh), typeof(Shader), typeof(Model), typeof(Texture), typeof(Quad), typeof(Framebuffer), typeof(MultisampleFramebuffer)
            }.ToList().ForEach(type => scriptManager.RegisterUserdataType(type, null, null));

            // register static types
            scriptManager.RegisterStaticUserDataType(typeof(GL), "gl");
            scriptManager.RegisterStaticUserDataType(typeof(__platform.LuaKeys), "keys");
            scriptManager.RegisterUserDataType<IDaltavia>();
            scriptManager.RegisterUserDataType<LuaInputSource>();
        }

        void EnsureRenderDeviceIsValid()
        {
            // A device that already exists is reused; only a missing one is created.
            if (_renderWindowHandle == IntPtr.Zero) throw new InvalidOperationException("Cannot initialize the render device with invalid render window handle.");
            if (_dev == null) _dev = new __platform.RenderDevice(_renderWindowHandle);
        }

        void EnsureRenderDeviceIsDisposed()
        {
            if (_dev != null)
            {
                // The field is cleared after disposal, so CanRender becomes false and the next
                // EnsureRenderDeviceIsValid builds a new device.
                _dev.Dispose();
                _dev = null;
            }
        }

        void GL_DebugOutputSent(DebugSource source, DebugType type, uint id, DebugSeverity severity, string messageString)
        {
            // The format indexes reorder the arguments to severity> source/type/id - message.
            Log.Debug(string.Format("{3}> {0}/{1}/{2} - {4}", source, type, id, severity, messageString));
        }
		#endregion
    }
}
