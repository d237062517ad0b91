using Avalonia.Controls;

namespace LanriNor.Launcher.Views
{
    public partial class MainWindow : UserControl
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
