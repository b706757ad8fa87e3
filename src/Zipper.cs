/*
 * Command-line tool that packs files and directory trees into an Open Packaging Conventions
 * package, or unpacks one into a folder. Main reads a mode, a package path and a third argument.
 * For "-c", FetchFiles expands the comma-separated list into ZipEntry pairs of disk path and
 * relative entry path, and Zipper.Compress writes each pair as a package part. For "-e",
 * Zipper.Extract writes the parts under the target folder. Both directions copy bytes through
 * CopyStream, and exceptions are printed to stderr rather than rethrown.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;

namespace PRITAVIK.Gadgets.XWeatherZipper
{
    class Program
    {
        /// <summary>
        /// Recursion depth of FetchFiles; while it is zero, each item is a top-level argument and
        /// resets root.
        /// </summary>
        private static int deep = 0;
        /// <summary>
        /// Parent directory of the current top-level item, replaced by "." to form entry paths.
        /// </summary>
        private static string root = string.Empty;

        static void Usage()
        {
            Console.WriteLine("usage:");
            Console.WriteLine("  Zipper -c <ZipFile> <Directory and Files>");
            Console.WriteLine("  Zipper -e <ZipFile> <Directory>");
            Environment.Exit(1);
        }

        static void Main(string[] args)
        {
            // Usage ends the process, so only exactly three arguments reach the indexing below;
            // modes other than -c and -e do nothing.
            if (args.Length != 3) Usage();
            Console.WriteLine();
            var mode = args[0];
            string zipFile = args[1];
            try
            {
                if (mode.ToLower() == "-c")
                {
                    string files = args[2];
                    Zipper.Compress(FetchFiles(files), zipFile);
                }
                else if (mode.ToLower() == "-e")
                {
                    string outPath = args[2];
                    Zipper.Extract(zipFile, outPath);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("exception: " + ex);
            }
        }

        static List<Zipper.ZipEntry> FetchFiles(string args)
        {
            return FetchFiles(args.Trim().Split(new char[] { ',' }));
        }

        static List<Zipper.ZipEntry> FetchFiles(string[] arr)
        {
            List<Zipper.ZipEntry> files = new List<Zipper.ZipEntry>();

            int i = 0, count = arr.Length;
            for (; i < count; i++)
            {
                string item = Path.GetFullPath(arr[i].Trim());
                // Only top-level items set root, so for the argument "C:\data\docs" a nested
                // "C:\data\docs\a\b.txt" gets the entry path ".\docs\a\b.txt".
                if (deep == 0) root = Path.GetDirectoryName(item);
                if (File.Exists(item))
                    files.Add(new Zipper.ZipEntry { FullName = item, 
                        EntryPath = item.Replace(root, ".") });
                else if (Directory.Exists(item))
                {
                    // Raising deep before recursing keeps root fixed for everything found inside;
                    // lowering it afterwards lets the next top-level item set its own root.
                    deep++;
                    files.AddRange(FetchFiles(Directory.GetFiles(item)));
                    files.AddRange(FetchFiles(Directory.GetDirectories(item)));
                    deep--;
                }
            }

            return files;
        }
    }

    class Zipper
    {
        private const long BUFFER_SIZE = 4096;

        internal class ZipEntry
        {
            public string FullName { get; set; }
            public string EntryPath { get; set; }
        }
        
        internal static void Compress(List<ZipEntry> files, string zipFile)
        {
            // OpenOrCreate adds parts to an existing package instead of starting a new one.
            using (Package package = Package.Open(zipFile, FileMode.OpenOrCreate))
            {
                foreach (ZipEntry file in files)
                {
                    string entryPath = file.EntryPath;
                    Console.WriteLine(entryPath);
                    // "%" is escaped first so the "%" produced by the later replacements is not
                    // encoded again; unescaped, these characters would be read as escape, fragment
                    // or query markers.
                    Uri partUri = PackUriHelper.CreatePartUri(new Uri(entryPath.Replace("%", "%25").Replace("#", "%23").Replace("?", "%3F"), UriKind.Relative));
                    Console.WriteLine(partUri.ToString());
                    // CreatePart refuses a URI that already exists, so an earlier part with the
                    // same path is removed and replaced.
                    if (package.PartExists(partUri)) package.DeletePart(partUri);
                    PackagePart pkgPart = package.CreatePart(partUri, "", CompressionOption.Normal);
                    using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                    using (Stream stream = pkgPart.GetStream())
                    {
                        CopyStream(fileStream, stream);
                    }
                }
            }
        }

        internal static void Extract(string zipFile, string outPath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(outPath) ? "." : outPath);
            // The trailing separator makes the prefix check below reject sibling folders, so
            // "out2\x" does not pass for the base "out\".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            using (Package package = Package.Open(zipFile, FileMode.Open, FileAccess.Read))
            {
                foreach (PackagePart part in package.GetParts()) 
                {
                    // Unescaping reverses the %-escaping applied in Compress.
                    string targetPath = Uri.UnescapeDataString(Path.Combine(outPath, part.Uri.OriginalString.Substring(1))); //去除'/'字符
                    targetPath = Path.GetFullPath(targetPath);
                    // Parts whose resolved path leaves the target folder, for example through
                    // "..", are skipped and reported.
                    if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.Error.WriteLine("skipped entry outside target folder: " + part.Uri.OriginalString);
                        continue;
                    }
                    string dir = Path.GetDirectoryName(targetPath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    using (FileStream fileStream = new FileStream(targetPath, FileMode.Create))
                    using (Stream stream = part.GetStream())
                    {
                        CopyStream(stream, fileStream);
                    }
                }
            }
        }

        private static void CopyStream(Stream inputStream, Stream outputStream)
        {
            // The buffer is no larger than the input, so a 100-byte file gets a 100-byte buffer;
            // an empty input gives a zero-length buffer, the first Read returns 0 and nothing is
            // written. The input stream must report its Length.
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;

            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
            }
        }
    }
}
