/*
 * Plain data holders for version checks, with no behaviour of their own. KmSoftVersionInfo pairs a
 * list of KmSoftVersionEntry rows with this program's own size, hash and write time, plus the
 * entry matched to them. KmUpdateInfo carries update details and a local verdict. All fields are
 * public and are filled by outside code, and DisplayText just hands back MatchedVersion.
 */
using System;
using System.Collections.Generic;

namespace ValriNo.Core
{
    /// <summary>本程序的版本判定结果: 平台版本列表 + 按自身 MD5 匹配到的版本。</summary>
    public class KmSoftVersionInfo
    {
        public bool Ok;
        public string Error = "";
        public string LatestVersion = "";
        public long Count;
        /// <summary>
        /// Starts as an empty list, and every string field starts as "", so a result that failed
        /// early can still be read without null checks.
        /// </summary>
        public List<KmSoftVersionEntry> Versions = new List<KmSoftVersionEntry>();
        public long SelfSize;
        public string SelfMd5 = "";
        public DateTime SelfWriteUtc;
        /// <summary>
        /// Stays null when nothing matched, so callers must check it before reading its fields.
        /// </summary>
        public KmSoftVersionEntry Matched;
        public string MatchedVersion = "";
        public bool IsLatest;

        /// <summary>显示用版本号; 未识别时为 ""。</summary>
        public string DisplayText() { return MatchedVersion; }
    }

    /// <summary>平台版本列表中的一条。</summary>
    public class KmSoftVersionEntry
    {
        public long Id;
        public string Version = "";
        public bool IsLatest;
        public bool Force;
        public string DownloadUrl = "";
        public string DownloadUrlFull = "";
        public string PackageUrl = "";
        public string PackageUrlFull = "";
        public bool Enabled;
        public long Downloads;
        public string CreatedBy = "";
        public string UpdatedAt = "";
        public long FileSizeBytes;
        public string FileSizeText = "";
        public string Md5 = "";
        public string Changelog = "";
        public string PublishedAt = "";
    }

    /// <summary>平台下发的更新信息与本地判定结果。</summary>
    public class KmUpdateInfo
    {
        public bool Ok;
        public string Error = "";
        /// <summary>
        /// ServerHasUpdate and HasUpdate are separate fields, and nothing in these classes keeps
        /// them in agreement.
        /// </summary>
        public bool ServerHasUpdate;
        public bool HasUpdate;
        public string UpdateReason = "";
        public string CurrentVersion = "";
        public string LatestVersion = "";
        public string DownloadUrl = "";
        public string PackageUrl = "";
        public string PackageFileName = "";
        public string BestDownloadUrl = "";
        public string SaveFileName = "";
        public long FileSizeBytes;
        public string FileSizeText = "";
        public string Md5 = "";
        public string Changelog = "";
        public bool Force;
        public string Message = "";
        public string PublishedAt = "";
    }
}
