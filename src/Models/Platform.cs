/*
 * Operating system kinds; Unknown is first and is the default value.
 */
namespace LanriNor.Launcher.Models;

public enum Platform
{
    Unknown,
    Windows,
    MacOS,
    Linux
}
