/*
 * Builds the dictionary of files to upload, keyed by path relative to a base folder, and hashes
 * each file as it is found. Directory walks and explicit lists both send files in parallel through
 * CreateEntity, which splits files larger than PartSize into parts while computing the whole-file
 * hash in the same pass. Read failures do not propagate: they increment a shared error counter and
 * store an entity whose sha256 holds the error message and whose parts are null.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Uploader
{
    class Scanner
    {
        /// <summary>
        /// Keys are relative to sourceDirectory; e.g. root /b with file /b/x/y.dat gives key
        /// x/y.dat. The +1 skips the separator, so sourceDirectory must not end with one.
        /// </summary>
        public static ConcurrentDictionary<string, FileEntity> FindAllFiles(string sourceDirectory, out int errors)
        {
            int errorCounter = 0;
            var filesDict = new ConcurrentDictionary<string, FileEntity>();
            IEnumerable<string> files = Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories);
            Parallel.ForEach(files, currentFile =>
            {
                var shortPath = currentFile.Substring(sourceDirectory.Length + 1);
                filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });
            errors = errorCounter;
            return filesDict;
        }

        /// <summary>
        /// Walks only parentDirectory/relDirectory but keys paths relative to parentDirectory, so
        /// keys keep the relDirectory prefix, e.g. Game_Data/level0.
        /// </summary>
        public static ConcurrentDictionary<string, FileEntity> FindAllFiles(string parentDirectory, string relDirectory, out int errors)
        {
            int errorCounter = 0;
            var filesDict = new ConcurrentDictionary<string, FileEntity>();
            string fullDirectoryPath = Path.Combine(parentDirectory, relDirectory);
            IEnumerable<string> files = Directory.EnumerateFiles(fullDirectoryPath, "*.*", SearchOption.AllDirectories);
            Parallel.ForEach(files, currentFile =>
            {
                var shortPath = currentFile.Substring(parentDirectory.Length + 1);
                filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });
            errors = errorCounter;
            return filesDict;
        }

        /// <summary>
        /// Opens the file once and does all hashing from that stream. Empty files get EmptyEntity,
        /// one-part files use the part hash as the file hash, and larger files hash each part while
        /// folding every part into one running SHA-256 for the file hash.
        /// </summary>
        private static FileEntity CreateEntity(string fullPath, string shortPath, ref int errorCounter)
        {
            try
            {
                using (var fileStream = File.OpenRead(fullPath))
                {
                    long fileSize = fileStream.Length;

                    if (fileSize == 0)
                        return FileEntity.EmptyEntity(fullPath, shortPath);

                    int partsCount = FilePartEntity.PartsCountByFileSize(fileSize);
                    Console.WriteLine("[" + fullPath + "] processing " + partsCount + " parts...");
                    FileEntity result = new FileEntity();
                    result.fullPath = fullPath;
                    result.path = shortPath;
                    result.size = fileSize;
                    result.parts = new FilePartEntity[partsCount];

                    if (partsCount > 1)
                    {
                        SHA256Managed fileSHA256 = new SHA256Managed();
                        long offset = 0;
                        for (int i = 0; i < partsCount; ++i)
                        {
                            result.parts[i] = FilePartEntity.CreatePartEntity(result, offset, fileStream, fileSHA256);
                            // Advances by the full PartSize; CreatePartEntity clamps the last
                            // slice to the end of the file.
                            offset += FilePartEntity.PartSize;
                        }
                        result.sha256 = Utils.dataToString(fileSHA256.Hash);
                    }
                    else
                    {
                        result.parts[0] = FilePartEntity.CreateOnePart(result, fileStream);
                        result.sha256 = result.parts[0].sha256;
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                // Interlocked because many parallel iterations share this counter through ref.
                Interlocked.Add(ref errorCounter, 1);
                Console.WriteLine("[" + fullPath + "] error = " + e.Message);
                FileEntity result = new FileEntity();
                result.fullPath = fullPath;
                result.path = shortPath;
                result.size = 0;
                // Error entities carry the message in sha256 and have null parts, so they must not
                // reach FileEntity.Report, which reads parts.
                result.sha256 = e.Message;
                result.parts = null;
                return result;
            }
        }

        /// <summary>
        /// Adds one file under the given relative name if it exists; a missing file is not counted
        /// as an error.
        /// </summary>
        public static void AppendFileIfExists(string parentFolder, string relativeFileName, IDictionary<string, FileEntity> dict, ref int errors)
        {
            var fileName = Path.Combine(parentFolder, relativeFileName);
            if (File.Exists(fileName))
                dict[relativeFileName] = CreateEntity(fileName, relativeFileName, ref errors);
        }

        /// <summary>
        /// Like FindAllFiles for a subfolder, but optional: a missing folder adds nothing, and the
        /// local error count is added to the caller's running total after the parallel loop.
        /// </summary>
        public static void AppendFolderIfExists(string parentDirectory, string relDirectory, IDictionary<string, FileEntity> filesDict, ref int errors)
        {
            int errorCounter = 0;
            string fullDirectoryPath = Path.Combine(parentDirectory, relDirectory);
            if (!Directory.Exists(fullDirectoryPath))
                return;
            IEnumerable<string> files = Directory.EnumerateFiles(fullDirectoryPath, "*.*", SearchOption.AllDirectories);
            Parallel.ForEach(files, currentFile =>
            {
                var shortPath = currentFile.Substring(parentDirectory.Length + 1);
                filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });
            errors = errors + errorCounter;
        }

        /// <summary>
        /// Each file must be a full path under sourceDirectory, because its key is the text after
        /// sourceDirectory's length plus one.
        /// </summary>
        public static ConcurrentDictionary<string, FileEntity> FindAllFilesFromArray(string sourceDirectory, IEnumerable<string> files, out int errors)
        {
            int errorCounter = 0;
            var filesDict = new ConcurrentDictionary<string, FileEntity>();
            Parallel.ForEach(files, currentFile =>
            {
                var shortPath = currentFile.Substring(sourceDirectory.Length + 1);
                filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });
            errors = errorCounter;
            return filesDict;
        }
    }
}
