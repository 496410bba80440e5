/*
 * Hashes a whole file with MD5 and returns the 32-character lowercase hexadecimal string. Errors
 * from opening or reading the file propagate to the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AutoUpdater.Utils
{
    public class SafeUtil
    {
        /// <summary>
        /// 获取文件的MD5值（十六进制小写）
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns>MD5值</returns>
        public static string GetMD5HashFromFile(string fileName)
        {
            using (var file = File.OpenRead(fileName))
            {
                return Convert.ToHexStringLower(MD5.HashData(file));
            }
        }
    }
}
