/*
 * Mounts an ISO through VirtualDisk and copies sources\install.wim, or install.esd when no .wim
 * exists, into destDir, always naming the copy install.wim. The image is detached on both the
 * success and failure paths. Every failure surfaces as an exception whose message starts with the
 * same prefix, and the returned path is confirmed to exist first.
 */
using System;
using System.IO;

namespace ValriNo.Core
{
    public static class IsoHelper
    {
        /// <summary>
        /// 挂载 ISO，复制 sources\install.wim（或 install.esd）到目标目录，然后卸载。
        /// 返回目标 install.wim 完整路径。
        /// </summary>
        public static string ExtractInstallWim(string isoPath, string destDir, Action<string> log)
        {
            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
            string dest = Path.Combine(destDir, "install.wim");

            // AttachIso signals failure by returning '\0', and its output text is added to the
            // error message when non-empty.
            char letter = VirtualDisk.AttachIso(isoPath, 9000, out string mountOutput);
            if (letter == '\0')
                throw new Exception("解包 ISO 失败: 无法挂载镜像" + (mountOutput != null && mountOutput.Length > 0 ? "(" + mountOutput + ")" : ""));
            try
            {
                string root = letter + ":\\";
                string srcPath = root + "sources\\install.wim";
                if (!File.Exists(srcPath)) srcPath = root + "sources\\install.esd";
                if (!File.Exists(srcPath))
                    throw new Exception("解包 ISO 失败: 镜像内未找到 install.wim/install.esd");
                File.Copy(srcPath, dest, true);
            }
            catch (Exception ex)
            {
                VirtualDisk.DetachIso(isoPath, out _);
                // Exceptions that already carry the prefix are rethrown unchanged and all others
                // are wrapped once, so the prefix never appears twice.
                if (ex.Message.StartsWith("解包 ISO 失败", StringComparison.Ordinal)) throw;
                throw new Exception("解包 ISO 失败: " + ex.Message);
            }
            VirtualDisk.DetachIso(isoPath, out _);
            if (!File.Exists(dest))
                throw new Exception("解包 ISO 失败: 未生成 install.wim");
            if (log != null) log("已从 ISO 提取: " + dest);
            return dest;
        }
    }
}
