namespace LanriNor.Launcher.Interfaces;

public interface IFileManager
{
    bool FileExists(string path);
    Task<string> ReadAllTextAsync(string path);
    Task WriteAllTextAsync(string path, string contents);
}
