namespace LanriNor.Launcher.Services;

public class DownloadProgress
{
    public long BytesDownloaded { get; set; }

    public long TotalBytes { get; set; }

    public int PercentComplete { get; set; }

    public double BytesPerSecond { get; set; }

    public TimeSpan? EstimatedTimeRemaining { get; set; }
}
