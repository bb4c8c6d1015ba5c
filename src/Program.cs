using System;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Syvidor.Daltavia.Stubble
{
    static class Program
    {
        /// <summary>
        /// Запуск программы.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            return Run(args);
        }

        /// <summary>
        /// Kept out of Main, so the libraries Demo needs are resolved only after the handler above
        /// is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            // This handler only writes to the console and does not keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (var app = new Demo())
            {
                // The exit code is Run's result, or 1 when Init fails. Demo is disposed in both
                // cases.
                if (app.Init(args)) return app.Run();
            }
            return 1;
        }

	    /// <summary>
	    /// Loads a missing assembly from a manifest resource named after its simple name plus
	    /// ".dll". Returning null lets the runtime report the failure.
	    /// </summary>
	    static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			var thisAssembly = Assembly.GetExecutingAssembly();

			//Get the Name of the AssemblyFile
			var assemblyName = new AssemblyName(args.Name).Name + ".dll";

			//Load form Embedded Resources - This Function is not called if the Assembly is in the Application Folder
			using (var stream = thisAssembly.GetManifestResourceStream(assemblyName))
			{
				if (stream == null) return null;
				var assemblyData = new byte[stream.Length];
				stream.Read(assemblyData, 0, assemblyData.Length);
				return Assembly.Load(assemblyData);
			}
		}

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine("An unhandled exception occurred: {0}", e.ExceptionObject);
        }
    }
}
