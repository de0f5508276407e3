using System.Windows;

namespace java_launcher_wpf
{
    /// <summary>
    /// The WPF application: its resources hold App's version, brand and message texts.
    /// </summary>
    public partial class AppWpf : Application
    {
    }
}
