/*
 * Computes MD5 and SHA-256 digests and returns them as Base64 text, lowercase hex, or a URL-safe
 * Base64 form. The string overloads encode text to bytes and defer to the byte overloads, and each
 * UrlSafe method passes a Base64 result through UrlTransform. Every method that checks for null
 * input returns null. A separate routine folds a sorted set of file paths, together with their
 * contents, into one MD5 digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalsaRo.Util
{
    // Tool to compute md5 hash strings.
    public class MD5Tool
    {
        /// <summary>
        /// Maps Base64 to its URL-safe alphabet: '+' becomes '-', '/' becomes '_', and '=' padding
        /// is dropped. A 16-byte MD5 digest is 24 Base64 characters and ends up as 22.
        /// </summary>
        private static string UrlTransform(string hash)
        {
            return hash.Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        public static string UrlSafe(string data)
        {
            if (data == null)
                return null;
            return UrlTransform(Calculate(data));
        }

        public static string UrlSafe(byte[] data)
        {
            if (data == null)
                return null;
            return UrlTransform(Calculate(data));
        }

        public static string Calculate(string data)
        {
            if (data == null)
                return null;
            // Text is encoded as UTF-16 little-endian, so the digest differs from
            // CalculateMD5HexString's result for the same string, which hashes ASCII bytes.
            return Calculate(Encoding.Unicode.GetBytes(data));
        }

        public static string Calculate(byte[] data)
        {
            if (data == null)
                return null;
            using (var md5 = new MD5CryptoServiceProvider())
            {
                return Convert.ToBase64String(md5.ComputeHash(data));
            }
        }

        public static string CalculateMD5HexString(string data)
        {
            using (var md5 = MD5.Create())
            {
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                var hash = md5.ComputeHash(buffer);
                var builder = new StringBuilder();

                for (int i = 0; i < hash.Length; i++)
                {
                    // Two lowercase hex digits per byte give a 32-character string for the 16-byte
                    // digest.
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        public static string UrlSafeSHA256(byte[] data)
        {
            if (data == null)
                return null;
            return UrlTransform(CalculateSHA256(data));
        }

        public static string CalculateSHA256(byte[] data)
        {
            if (data == null)
                return null;

            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha256.ComputeHash(data));
            }
        }

        public static string UrlSafeSHA256(Stream stream)
        {
            if (stream == null)
                return null;
            return UrlTransform(CalculateSHA256(stream));
        }

        public static string CalculateSHA256(Stream stream)
        {
            if (stream == null)
                return null;

            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha256.ComputeHash(stream));
            }
        }

        public static string UrlSafeGuid()
        {
            // Hashes a fresh GUID's 16 bytes, then also strips the '-' and '_' that UrlTransform
            // introduced, leaving at most 22 letters and digits.
            return UrlSafe(Guid.NewGuid().ToByteArray()).Replace("-", "").Replace("_", "");
        }

        /// <summary>
        /// Function to hash a collection of files. The file paths are the input of the function and the result of the function is the hash value 
        /// of (all of) the files
        /// </summary>
        public static string CalculateFromFilesAndPaths(IEnumerable<string> filePaths)
        {
            // Sorting makes the digest independent of the order in which the caller supplies
            // paths.
            filePaths = filePaths.OrderBy(f => f).ToList();

            using var md5 = MD5.Create();
            var length = filePaths.Count();
            int i = 0;
            foreach (var filePath in filePaths)
            {
                // Each file contributes its lowercased path as UTF-8 bytes followed by its raw
                // contents.
                byte[] data = Encoding.UTF8.GetBytes(filePath.ToLower());
                md5.TransformBlock(data, 0, data.Length, data, 0);
                byte[] dfile = File.ReadAllBytes(filePath);
                // Only the last file's contents go through TransformFinalBlock, which completes
                // the hash.
                if (i == length - 1)
                {
                    md5.TransformFinalBlock(dfile, 0, dfile.Length);
                }
                else
                {
                    md5.TransformBlock(dfile, 0, dfile.Length, dfile, 0);
                }
                i++;
            }
            if (length == 0)
            {
                // With no paths nothing was finalized, so an empty final block completes the hash
                // before md5.Hash is read.
                md5.TransformFinalBlock(new byte[0], 0, 0);
            }
            return Convert.ToBase64String(md5.Hash);
        }
    }
}
