/*
 * Per-file payload of the confirm request: the file hash and its segment ids in part order,
 * serialized by Newtonsoft.
 */
using System;

namespace Uploader
{
    [Serializable]
    public class FileEntityConfirmReport
    {
        public string sha256;
        public long[] segments;

        public FileEntityConfirmReport()
        {
        }

        /// <summary>
        /// Requires the same hash and the same length, but treats positive ids as interchangeable:
        /// where both are positive any values match, and where either is zero or negative both must
        /// be exactly 0. E.g. {5,7} matches {9,3} but not {5,0}.
        /// </summary>
        public bool SameStateIgnoreShaValues(object obj)
        {
            var o = obj as FileEntityConfirmReport;
            if (o == null)
            {
                return false;
            }
            else if (sha256 != o.sha256)
                return false;
            else if (segments.Length != o.segments.Length)
                return false;
            else
            {
                for (int i = 0; i < segments.Length; ++i)
                {
                    if (segments[i] <= 0 || o.segments[i] <= 0)
                    {
                        if (!(segments[i] == 0 && o.segments[i] == 0))
                            return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// True for reports built from empty files, which have an empty hash and no parts.
        /// </summary>
        public bool IsEmpty()
        {
            return sha256 == "" && segments.Length == 0;
        }
    }
}
