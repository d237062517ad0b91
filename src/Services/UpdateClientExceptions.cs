namespace LanriNor.Launcher.Services;

// None of these derives from IOException: DownloadFileAsync catches IOException and would rewrap
// them as a plain save error.
public class UpdateClientException : Exception
{
    public UpdateClientException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The server could not be reached or timed out; trying again later may work.
/// </summary>
public class UpdateClientConnectionException : UpdateClientException
{
    public UpdateClientConnectionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The server refused the request for good; retrying the same request will not help.
/// </summary>
public class UpdateClientPermanentException : UpdateClientException
{
    public UpdateClientPermanentException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public class DownloadStalledException : UpdateClientException
{
    public DownloadStalledException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Fewer bytes arrived than expected; the partial file is kept so the next download resumes it.
/// </summary>
public class DownloadIncompleteException : UpdateClientException
{
    public long ExpectedBytes { get; }

    public long DownloadedBytes { get; }

    public DownloadIncompleteException(string message, long expectedBytes, long downloadedBytes, Exception? innerException = null)
        : base(message, innerException)
    {
        ExpectedBytes = expectedBytes;
        DownloadedBytes = downloadedBytes;
    }
}
