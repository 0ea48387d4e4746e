/*
 * Describes one scanned file: its path relative to the scan root, its size, its whole-file SHA-256
 * and its ordered parts, plus an absolute path that is kept out of JSON. Scanner fills it in, and
 * Program turns it into a FileEntityConfirmReport for the confirm request.
 */
using System;
using System.Linq;


namespace Uploader
{
    [Serializable]
    public class FileEntity
    {
        [Newtonsoft.Json.JsonIgnore]
        public string fullPath;

        public string path;
        public long size;
        public string sha256;
        public FilePartEntity[] parts;

        public FileEntity()
        {

        }

        /// <summary>
        /// For zero-length files: an empty hash and no parts, so the report has no segments and
        /// IsEmpty is true.
        /// </summary>
        public static FileEntity EmptyEntity(string fullPath, string shortPath)
        {
            FileEntity e = new FileEntity();
            e.fullPath = fullPath;
            e.path = shortPath;
            e.size = 0;
            e.sha256 = "";
            e.parts = new FilePartEntity[0];
            return e;
        }

        /// <summary>
        /// Segment ids come out in part order, and any part still without an id contributes 0.
        /// Requires parts to be non-null.
        /// </summary>
        public FileEntityConfirmReport Report()
        {
            FileEntityConfirmReport report = new FileEntityConfirmReport();
            report.sha256 = sha256;
            report.segments = parts.Select(x => x.segmentId).ToArray();
            return report;
        }

        public override string ToString()
        {
            string partsString = "";
            foreach (var part in parts)
                partsString = partsString + part.ToString() + ", ";
            return string.Format("[FileEntity] fullpath = {0}. path = {1}. sha = {2}. parts = [{3}]", fullPath, path, sha256, partsString);
        }
    }
}
