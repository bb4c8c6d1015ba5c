using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using Syvidor.Daltavia.Stubble.Services;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// Owns the demo's StubbleScript: keeps the globals registered before the script exists, runs
    /// the entry code and each frame, and runs the actions queued for the next frame first.
    /// </summary>
    public class ScriptManager
    {
        private readonly ILog _log;
        private readonly Dictionary<string, DynValue> _globals = new Dictionary<string, DynValue>();
        private readonly ConcurrentQueue<Action> _preFrameActions = new ConcurrentQueue<Action>();
        private StubbleScript _script;

        public PlatformUserData PlatformUserData { get; set; }

        public ExecutionContext CurrentExecutionContext { get; private set; }

        public ScriptManager(ILog log)
        {
            _log = log;
            DemoPlayer.Instance.PreFrameExecutionRequested += _preFrameActions.Enqueue;
        }

        /// <summary>
        /// A null name stands for the type's own name, and a null instance for the type's static
        /// members.
        /// </summary>
        public void RegisterUserdataType(Type type, string name, object instance)
        {
            UserData.RegisterType(type);
            _globals[name ?? type.Name] = instance != null ? UserData.Create(instance) : UserData.CreateStatic(type);
        }

        public void RegisterStaticUserDataType(Type type, string name) => RegisterUserdataType(type, name, null);

        public void RegisterUserDataType<T>() => UserData.RegisterType<T>();

        /// <summary>
        /// Without a loader, modules are read from the file system relative to the current
        /// directory.
        /// </summary>
        public void PrepareToManageScriptState(string[] modulePaths, ScriptLoaderBase loader)
        {
            _script = new StubbleScript(_log);
            var scriptLoader = loader ?? new FileSystemScriptLoader();
            scriptLoader.ModulePaths = modulePaths;
            _script.Options.ScriptLoader = scriptLoader;

            foreach (var global in _globals)
            {
                _script.Globals.Set(global.Key, global.Value);
            }
        }

        public void AcceptNewCode(string code) => KeepContextOf(() => _script.RunThreadSafe(code));

        public Table GetGlobalTable(string name) => _script.Globals.Get(name).Table;

        /// <summary>
        /// False when the script has no run_frame function.
        /// </summary>
        public bool CallRunFrame()
        {
            RunPreFrameActions();
            return KeepContextOf(() => _script.CallFunctionThreadsafeIfAvailable("run_frame")?.Boolean ?? false);
        }

        /// <summary>
        /// The queued actions still run here, while the GL context is current.
        /// </summary>
        public void Shutdown()
        {
            RunPreFrameActions();
            DemoPlayer.Instance.PreFrameExecutionRequested -= _preFrameActions.Enqueue;
            _script = null;
        }

        private void RunPreFrameActions()
        {
            Action action;
            while (_preFrameActions.TryDequeue(out action))
            {
                action();
            }
        }

        private T KeepContextOf<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (StubbleScriptException e)
            {
                CurrentExecutionContext = e.ExecutionContext;
                throw;
            }
        }
    }
}
