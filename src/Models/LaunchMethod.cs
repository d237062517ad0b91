/*
 * Sets how the game process starts: directly, or through the macOS open command.
 */
namespace LanriNor.Launcher.Models;

public enum LaunchMethod
{
    Direct,
    MacOSOpen
}
