/*
 * Lets the Lua interpreter load scripts from a zip archive. Existence is checked with
 * GetEntryIgnoreCase, and a loaded file is returned as the entry's full bytes, with its stream
 * disposed.
 */
using System.IO.Compression;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

namespace Syvidor.Daltavia.Stubble
{
	internal class DemoScriptLoader : ScriptLoaderBase
	{
		private readonly ZipArchive _archive;

		public DemoScriptLoader(ZipArchive archive)
		{
			_archive = archive;
		}

	    public override bool ScriptFileExists(string name)
	    {
	        return _archive.GetEntryIgnoreCase(name) != null;
	    }

	    public override object LoadFile(string file, Table globalContext)
	    {
	        return _archive.GetStream(file).ReadAllBytesAndDispose();
	    }
	}
}
