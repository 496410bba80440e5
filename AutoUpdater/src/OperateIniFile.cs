/*
 * Reads and writes single keys of Windows INI files through the kernel32 profile-string functions,
 * and does nothing when the file does not exist.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoUpdater
{
    public class OperateIniFile
    {
        
        // 声明INI文件的写操作函数 WritePrivateProfileString
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);
        // 声明INI文件的读操作函数 GetPrivateProfileString()
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="Section">指定小节区域</param>
        /// <param name="Key">指定小节内指定变量的Key</param>
        /// <param name="NoText">Key未赋值是返回的默认字符</param>
        /// <param name="iniFilePath">ini文件路径</param>
        /// <returns>返回读到的值</returns>
        public static string ReadIniData(string Section, string Key, string NoText, string iniFilePath)
        {
            if (File.Exists(iniFilePath))
            {
                // Values longer than the 1024-character buffer come back truncated by the API;
                // when the section or key is absent, NoText is copied into the buffer instead.
                StringBuilder temp = new StringBuilder(1024);
                GetPrivateProfileString(Section, Key, NoText, temp, 1024, iniFilePath);
                return temp.ToString();
            }
            else
            {
                // A missing file yields an empty string, not NoText, so a caller's default only
                // applies when the file exists.
                return String.Empty;
            }
        }

        /// <summary> 
        /// 写数据 
        /// </summary> 
        /// <param name="Section">指定小节区域</param> 
        /// <param name="Key">指定小节内指定变量的Key</param> 
        /// <param name="Value">要写入的小节内的变量的值</param> 
        /// <param name="iniFilePath">ini文件路径</param>
        /// <returns>写入是否成功（true/false）</returns>
        public static bool WriteIniData(string Section, string Key, string Value, string iniFilePath)
        {
            // Only existing files are written to; a missing file returns false and is not created.
            if (File.Exists(iniFilePath))
            {
                int result = WritePrivateProfileString(Section, Key, Value, iniFilePath);
                // WritePrivateProfileString returns zero on failure, which becomes false here.
                if (result == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
