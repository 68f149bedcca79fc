/*
 * String helpers for length limits, ordinal-style comparison, Base64 round trips and shortening
 * file paths for display. Each method stands alone and shares no state.
 */
using System;
using System.IO;

namespace brideTor {
    public static class StringExtensions {
        /// <summary>
        /// Returns at most maxLength characters from the start of the string. Null and empty input
        /// come back unchanged.
        /// </summary>
        public static string MaxStr(this string value, int maxLength) {
            if(String.IsNullOrEmpty(value)) {
                return value;
            }
            // A negative limit is treated as its absolute value, so MaxStr(-3) cuts to three
            // characters.
            maxLength = Math.Abs(maxLength);
            if(value.Length > maxLength) {
                return value.Substring(0, maxLength);
            }
            else {
                return value;
            }
        }

        /// <summary>
        /// Unlike Substring, this never throws for a start past the end or a length that overruns.
        /// It returns "" or the available tail, and null stays null.
        /// </summary>
        public static string SafeSubstring(this string value, int start, int length) {
            if(value == null || start >= value.Length) {
                return value == null ? null : "";
            }
            return value.Substring(start, Math.Min(length, value.Length - start));
        }

        /// <summary>
        /// These four helpers test String.Compare's result against exactly 1, 0 or -1 rather than
        /// against its sign.
        /// </summary>
        public static bool Greater(this string value, string comp) {
            return (String.Compare(value, comp) == 1);
        }

        public static bool GreaterOrEqual(this string value, string comp) {
            int i = String.Compare(value, comp);
            return (i == 0) || (i == 1);
        }

        public static bool Lesser(this string value, string comp) {
            return (String.Compare(value, comp) == -1);
        }

        public static bool LesserOrEqual(this string value, string comp) {
            int i = String.Compare(value, comp);
            return (i == 0) || (i == -1);
        }

        /// <summary>
        /// Text is encoded as UTF-8 before Base64, and Base64Decode assumes the same encoding when
        /// it turns the bytes back into text.
        /// </summary>
        public static string Base64Encode(this string plainText) {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(this string base64EncodedData) {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Shortens a path to at most limit characters while keeping the file name intact as long
        /// as it fits. Example: "C:\data\reports\file.txt" (24 chars) with limit 15 keeps 15 - (8 +
        /// 1 + 1) = 5 path characters, giving "C:\da…\file.txt".
        /// </summary>
        public static string KuerzePfad(string absolutepath, int limit, string delimiter = "…") {
            if(String.IsNullOrEmpty(absolutepath)) {
                return "";
            }
            string filename = Path.GetFileName(absolutepath);
            int filenameLen = filename.Length;
            int plen = absolutepath.Length;
            string pathwithoutfilename = absolutepath.Substring(0, plen - filenameLen);
            int delimiterLen = delimiter.Length;
            int required_length = filenameLen + delimiterLen;
            // The separator put in front of the file name follows the path's own style: forward
            // slash if any is present, backslash otherwise.
            string slash = absolutepath.IndexOf("/") > -1 ? "/" : "\\";
            // The limit must leave room for two delimiters plus at least one character, otherwise
            // the result is empty.
            if (limit < 2 * delimiterLen + 1) {
                return "";
            }
            if (limit >= plen) {
                return absolutepath;
            }
            // The file name alone is too long, so it is cut and wrapped in delimiters. Example:
            // "file.txt" with limit 6 gives "…file…".
            if (limit < required_length) {
                return (delimiter + filename.Substring(0,limit - 2 * delimiterLen) + delimiter);
            }
            if (limit == required_length) {
                return (delimiter + filename);
            }
            return (pathwithoutfilename.Substring(0, limit - (required_length + 1)) + delimiter + slash + filename);
        }
    }
}
