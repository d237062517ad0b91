using System.IO;
using LanriNor.Launcher.Interfaces;

namespace LanriNor.Launcher.Services;

public class FileManager : IFileManager
{
    public bool FileExists(string path) => File.Exists(path);

    public Task<string> ReadAllTextAsync(string path) => File.ReadAllTextAsync(path);

    public Task WriteAllTextAsync(string path, string contents) => File.WriteAllTextAsync(path, contents);
}
