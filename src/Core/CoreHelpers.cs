/*
 * Small shared helpers for the core: turning an exception into a message for the user, unpacking a
 * zip onto disk, reading total physical memory through the Windows API, and sealing an install
 * plan into the KMENC1 text container. The crypto class derives every working key from one stored
 * key with HMAC-SHA256 labels. Callers get a key from StorageKey and a nonce from DeriveNonce,
 * then pass both to SealText.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ValriNo.Core
{
    public static class TaskRunner
    {
        /// <summary>给用户看的错误说明: 剥掉反射/任务包装, 取真正的异常信息。</summary>
        public static string FriendlyError(Exception ex)
        {
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
            // A null exception skips the unwrap loop and also lands here, as does one whose
            // message is empty.
            return ex == null || string.IsNullOrEmpty(ex.Message) ? "未知错误" : ex.Message;
        }
    }

    public static class ZipExtractor
    {
        /// <summary>把 zip 全部解压到 destDir(已有同名文件则覆盖)。</summary>
        public static void ExtractTo(string zipPath, string destDir)
        {
            Directory.CreateDirectory(destDir);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string p = Path.Combine(destDir, e.FullName);
                    // Entries with an empty Name are directory entries such as "docs/"; they only
                    // create the folder and carry no data to extract.
                    if (e.Name.Length == 0) { Directory.CreateDirectory(p); continue; }
                    // Parent folders are made for each file because a zip need not list directory
                    // entries before the files inside them.
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    e.ExtractToFile(p, true);
                }
        }
    }

    public static class SysMemory
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        /// <summary>物理内存总字节数; 取不到为 0。</summary>
        public static ulong TotalBytes
        {
            get
            {
                MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                // GlobalMemoryStatusEx needs dwLength set to the structure size (64 bytes: two
                // uints and seven ulongs) before the call, or it fails and the getter returns 0.
                m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                return GlobalMemoryStatusEx(ref m) ? m.ullTotalPhys : 0UL;
            }
        }
    }

    /// <summary>
    /// 安装计划的落盘容器 KMENC1(PE 端须按同样规则解开):
    ///   一行 ASCII 文本 "KMENC1:" + Base64(nonce[16] | 密文 | tag[32])
    ///   密钥 key = SHA256("ValriNo/KMENC1/plan-key");
    ///   密文 = AES-256-CBC(PKCS7), 加密密钥 HMAC-SHA256(key, "enc"), IV = nonce;
    ///   tag = HMAC-SHA256(HMAC-SHA256(key, "mac"), "KMENC1" | nonce | 密文), 改一个字节即校验不过。
    /// </summary>
    public static class KmPlanCrypto
    {
        private const string Magic = "KMENC1";
        public static readonly Encoding ContainerEncoding = Encoding.ASCII;

        public static byte[] StorageKey()
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.ASCII.GetBytes("ValriNo/KMENC1/plan-key"));
        }

        /// <summary>由正文确定的 16 字节 nonce(同一正文得同一容器)。</summary>
        public static byte[] DeriveNonce(byte[] key, byte[] plain)
        {
            byte[] n = new byte[16];
            // The nonce is the first 16 bytes of an HMAC over the plaintext under a sub-key
            // labelled "nonce", matching the 16-byte AES block used as the IV.
            Array.Copy(Hmac(Hmac(key, "nonce"), plain), n, 16);
            return n;
        }

        public static string SealText(byte[] key, byte[] plain, byte[] nonce)
        {
            byte[] ct;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = aes.CreateEncryptor(Hmac(key, "enc"), nonce)) ct = t.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] magic = Encoding.ASCII.GetBytes(Magic);
            byte[] signed = new byte[magic.Length + nonce.Length + ct.Length];
            Buffer.BlockCopy(magic, 0, signed, 0, magic.Length);
            Buffer.BlockCopy(nonce, 0, signed, magic.Length, nonce.Length);
            Buffer.BlockCopy(ct, 0, signed, magic.Length + nonce.Length, ct.Length);
            // The tag covers the magic text as well as the nonce and ciphertext, though only the
            // nonce, ciphertext and tag go into the Base64 body below.
            byte[] tag = Hmac(Hmac(key, "mac"), signed);
            // Worked size: a 20-byte plan pads to 32 bytes of ciphertext, so the body is 16 + 32 +
            // 32 = 80 bytes and the Base64 part is 108 characters.
            byte[] body = new byte[signed.Length - magic.Length + tag.Length];
            Buffer.BlockCopy(signed, magic.Length, body, 0, signed.Length - magic.Length);
            Buffer.BlockCopy(tag, 0, body, signed.Length - magic.Length, tag.Length);
            return Magic + ":" + Convert.ToBase64String(body);
        }

        private static byte[] Hmac(byte[] key, string label) { return Hmac(key, Encoding.ASCII.GetBytes(label)); }
        private static byte[] Hmac(byte[] key, byte[] data)
        {
            using (HMACSHA256 h = new HMACSHA256(key)) return h.ComputeHash(data);
        }
    }
}
