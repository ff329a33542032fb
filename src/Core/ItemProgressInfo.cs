namespace ValriNo.Core
{
    /// <summary>InstallEngine 的单项进度(0=系统镜像 1=PE 2=驱动 3=增强), 由 DownloadProgressInfo 加上项目索引与名称。</summary>
    public class ItemProgressInfo : DownloadProgressInfo
    {
        public int Index;
        public string Name = "";
        public long DoneBytes { get { return BytesDone; } set { BytesDone = value; } }
        public long TotalBytes { get { return BytesTotal; } set { BytesTotal = value; } }
    }

    /// <summary>U 盘制作(PrepareUsbDrive)的结果: 写好的 PE 所在路径。</summary>
    public class InstallResult
    {
        public string FinalPath;
        public string FinalPathEfi;
        public string PeWimPath;
    }
}
