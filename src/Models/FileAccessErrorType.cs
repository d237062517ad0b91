/*
 * Names which kind of file operation a file access error concerns.
 */
namespace LanriNor.Launcher.Models;

public enum FileAccessErrorType
{
    RestoreFile,
    DeleteFile,
    WriteFile,
    ModFiles
}
