/*
 * Empty ReactiveObject subclass for view models to derive from.
 */
using ReactiveUI;

namespace LanriNor.Launcher.ViewModels;

public class ViewModelBase : ReactiveObject
{
    public ViewModelBase()
    {
    }
}
