/*
 * Rewrites an exe's icon resources from a .ico file with the Win32 resource update API. Each image
 * becomes an RT_ICON resource with id 1 to n. A group directory that refers to those ids is
 * written as RT_GROUP_ICON id 1, and then the changes are committed. If any step fails after the
 * update starts, pending changes are discarded and a Win32Exception carries the error code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace AutoUpdater.Utils
{
    /// <summary>
    /// 替换exe文件图标（任务栏、资源管理器显示的图标），仅Windows
    /// </summary>
    public class TaskbarIconReplace
    {
        private const int RT_ICON = 3;
        private const int RT_GROUP_ICON = 14;
        private const ushort GROUP_ICON_ID = 1;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, byte[] lpData, uint cbData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

        /// <summary>
        /// 把ico文件中的图标写入exe，exe不存在时跳过
        /// </summary>
        /// <param name="exePath">exe文件路径</param>
        /// <param name="iconPath">ico文件路径</param>
        public static void ReplaceTaskbarIcon(string exePath, string iconPath)
        {
            if (!File.Exists(exePath))
            {
                return;
            }
            //ico文件：ICONDIR(6字节) + 每个图像一个ICONDIRENTRY(16字节)，图像数据在偏移处
            byte[] ico = File.ReadAllBytes(iconPath);
            // The image count is the third 16-bit field of ICONDIR, after the reserved and type
            // fields.
            int count = BitConverter.ToUInt16(ico, 4);
            //RT_GROUP_ICON：同样的头 + 每个图像一个GRPICONDIRENTRY(14字节)，最后2字节为RT_ICON的ID
            byte[] group = new byte[6 + 14 * count];
            // The 6-byte header (reserved, type, count) is the same in both layouts, so it is
            // copied unchanged.
            Array.Copy(ico, group, 6);

            // Passing false keeps existing resources, so only resources with the same type and id
            // are replaced.
            IntPtr hUpdate = BeginUpdateResource(exePath, false);
            if (hUpdate == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                for (int i = 0; i < count; i++)
                {
                    int entry = 6 + 16 * i;
                    // In ICONDIRENTRY the image size is at byte 8 and the image's file offset is
                    // at byte 12.
                    int size = BitConverter.ToInt32(ico, entry + 8);
                    int offset = BitConverter.ToInt32(ico, entry + 12);
                    byte[] image = new byte[size];
                    Array.Copy(ico, offset, image, 0, size);
                    ushort iconId = (ushort)(i + 1);
                    if (!UpdateResource(hUpdate, (IntPtr)RT_ICON, (IntPtr)iconId, 0, image, (uint)size))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // The first 12 bytes of ICONDIRENTRY and GRPICONDIRENTRY match. The 4-byte
                    // file offset is replaced by the 2-byte resource id, which is why each entry
                    // shrinks from 16 to 14 bytes.
                    Array.Copy(ico, entry, group, 6 + 14 * i, 12);
                    BitConverter.GetBytes(iconId).CopyTo(group, 6 + 14 * i + 12);
                }
                if (!UpdateResource(hUpdate, (IntPtr)RT_GROUP_ICON, (IntPtr)GROUP_ICON_ID, 0, group, (uint)group.Length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch
            {
                // Discarding leaves the exe unchanged before the exception is rethrown.
                EndUpdateResource(hUpdate, true);
                throw;
            }
            // Only this call with fDiscard false writes the collected changes into the exe.
            if (!EndUpdateResource(hUpdate, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
