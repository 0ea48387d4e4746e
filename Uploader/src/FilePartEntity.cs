/*
 * One slice of a file, at most PartSize bytes at a given offset, identified by the SHA-256 of its
 * bytes and later by the server's segmentId. Equality and hashing use only sha256, so a HashSet of
 * parts holds one entry per distinct content across all files. Each part keeps its parent
 * FileEntity so that GetData can reread its bytes from disk at upload time.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Uploader
{
    [Serializable]
    public class FilePartEntity
    {
        [Newtonsoft.Json.JsonIgnore]
        public FileEntity parent;
        public long offset;
        public long size;
        public string sha256;
        [Newtonsoft.Json.JsonIgnore]
        public long segmentId = 0;

        /// <summary>
        /// 10 × 1024 × 1024 bytes; larger files are hashed and uploaded in slices of this size.
        /// </summary>
        public const long PartSize = 10485760; // 10 MB
        /// <summary>
        /// When set, GetData returns 8 zero bytes without touching the disk.
        /// </summary>
        public static bool MockFileRead = false;

        [Newtonsoft.Json.JsonIgnore]
        public byte[] debugData = null;

        public FilePartEntity()
        {

        }

        /// <summary>
        /// sha256 must be set before a part goes into a hash set or dictionary, or this throws.
        /// </summary>
        public override int GetHashCode()
        {
            return sha256.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return (obj is FilePartEntity) && Equals((FilePartEntity)obj);
        }

        public bool Equals(FilePartEntity p)
        {
            return sha256 == p.sha256;
        }

        /// <summary>
        /// Rounds up: e.g. 25 MB gives ceil(2.5) = 3 parts, and 0 bytes gives 0 parts.
        /// </summary>
        public static int PartsCountByFileSize(long size)
        {
            return (int)Math.Ceiling(size / (double)PartSize);
        }

        /// <summary>
        /// Single-part case: the whole file is one part at offset 0, and Scanner reuses this part
        /// hash as the file hash.
        /// </summary>
        public static FilePartEntity CreateOnePart(FileEntity result, FileStream fileStream)
        {
            FilePartEntity filePart = new FilePartEntity();

            filePart.parent = result;
            filePart.offset = 0;
            filePart.size = result.size;
            filePart.sha256 = Utils.sha256(fileStream);

            return filePart;
        }

        /// <summary>
        /// Reads the next slice from the stream's current position, so callers must call it in
        /// offset order on one stream. It also feeds the slice into the running whole-file hash and
        /// finishes that hash on the last slice. E.g. for a 25 MB file the offsets are 0, 10 MB and
        /// 20 MB; the last slice is 5 MB and calls TransformFinalBlock.
        /// </summary>
        public static FilePartEntity CreatePartEntity(FileEntity parent, long offset, FileStream fileStream, SHA256Managed fileSHA256)
        {
            long offsetEnd = Math.Min(offset + PartSize, parent.size);
            long partSize = offsetEnd - offset;
            bool wasLastBlock = offsetEnd >= parent.size;
            // partSize is at most PartSize, so it fits the int counts used below.
            byte[] bytes = Utils.ReadBytes(fileStream, partSize);
            if (wasLastBlock)
                fileSHA256.TransformFinalBlock(bytes, 0, (int)partSize);
            else
                fileSHA256.TransformBlock(bytes, 0, (int)partSize, null, 0);

            FilePartEntity filePart = new FilePartEntity();
            filePart.parent = parent;
            filePart.offset = offset;
            filePart.size = partSize;
            filePart.sha256 = Utils.sha256(bytes);
            return filePart;
        }

        public bool HasSegmentId()
        {
            return segmentId != 0;
        }

        /// <summary>
        /// Returns the part's bytes, or null if the file cannot be read. Checks run in order: mock
        /// mode, debug bytes, empty part, then disk.
        /// </summary>
        public byte[] GetData()
        {
            if (FilePartEntity.MockFileRead)
                return new byte[8];
            if (debugData != null)
                return debugData;
            if (size == 0)
                return new byte[0];

            try
            {
                using (FileStream fileStream = File.OpenRead(parent.fullPath)) {
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    return Utils.ReadBytes(fileStream, size);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetData [" + parent.fullPath + "] error = " + e.Message);
                return null;
            }
        }

        public override string ToString()
        {
            return string.Format("[FilePartEntity] offset = {0}. size = {1}. sha = {2}. segmentId = {3}", offset, size, sha256, segmentId);
        }
    }
}
