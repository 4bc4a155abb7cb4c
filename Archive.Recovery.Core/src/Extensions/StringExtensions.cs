using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Archive.Recovery.Core.Extensions
{
    /// <summary>
    /// Utility functions for use with String objects
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts a number of bytes into it's corresponding value 
        /// kilobytes, megabytes, gigabytes, terabytes, petabytes, exabytes, zettabytes or a yottabyte
        /// Example:
        /// var sizeToDisplay = 12907963089;
        /// var displayText = "Download progress: " + sizeToDisplay.ConvertToSize();
        /// </summary>
        /// <param name="value">Number of bytes to convert</param>
        public static string ConvertToSize(this long value)
        {
            // Nine units cover every long value; long.MaxValue is about 8 EB, so index never
            // exceeds 6.
            string[] sizes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

            // Negative numbers do not make sense in this context.
            if (value < 0)
            {
                throw (new ArgumentException("Bytes should not be negative", nameof(value)));
            }
            if (value == 0)
            {
                return "0 bytes";
            }

            // Determine the index of the format element.
            var index = (int)Math.Max(0, Math.Log(value, 1024));

            // Divide the value by 1024 raised to a power equal to the index.
            var newValue = Math.Round(value / (Math.Pow(1024, index)), 1);

            // Format the string to display appropriate label (e.g, 'bytes' or 'KB').
            var result = $"{newValue} {sizes[index]}";

            return result;
        }


        /// <summary>
        /// Create an MD5 hash from an ASCII string
        /// Example: string hash = "hash text".CreateMD5();
        /// </summary>
        public static string CreateMD5(this string input)
        {
            // Use input string to calculate MD5 hash
            using var md5 = MD5.Create();
            // Non-ASCII characters become '?' before hashing, so different non-ASCII strings can
            // hash alike.
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            var sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // "X2" yields upper-case hex, 32 characters for the 16-byte hash.
                sb.Append(hashBytes[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes a prefix from the start of a string
        /// </summary>
        public static string TrimStart(this string str, string substringToRemove)
        {
            // StartsWith(string) uses culture-sensitive comparison. Only one leading occurrence is
            // removed, and a null str throws.
            if (str.StartsWith(substringToRemove))
            {
                return str.Substring(substringToRemove.Length);
            }
            return str;
        }

        /// <summary>
        /// Splits a sequence into batches of the specified size.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int batchSize)
        {
            // A batchSize of zero or less never matches the count check, so everything is returned
            // as one final batch.
            var batch = new List<T>(batchSize);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == batchSize)
                {
                    // A copy is yielded because the working list is cleared and reused for the
                    // next batch.
                    yield return new List<T>(batch);
                    batch.Clear();
                }
            }
            if (batch.Count > 0)
            {
                // The last partial batch is the working list itself, as nothing adds to it
                // afterwards.
                yield return batch;
            }
        }
    }
}
