using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Syvidor.Daltavia.Stubble
{
    static class ZipArchiveExtensions
    {
        /// <summary>
        /// The entry whose full name equals the path ignoring case, with '\' read as '/', or null.
        /// </summary>
        public static ZipArchiveEntry GetEntryIgnoreCase(this ZipArchive archive, string path)
        {
            var name = path.Replace('\\', '/');
            return archive.Entries.FirstOrDefault(entry => string.Equals(entry.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A seekable copy of the entry's content. A missing entry throws FileNotFoundException.
        /// </summary>
        public static Stream GetStream(this ZipArchive archive, string path)
        {
            var entry = archive.GetEntryIgnoreCase(path);
            if (entry == null)
                throw new FileNotFoundException($"Could not find '{path}' in the archive.", path);
            return new MemoryStream(entry.Open().ReadAllBytesAndDispose());
        }
    }
}
