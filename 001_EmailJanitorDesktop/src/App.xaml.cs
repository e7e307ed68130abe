using System.Windows;

namespace EmailJanitor.Desktop;

/// <summary>
/// The start of the program: creates the services and view models and shows the main window.
/// </summary>
public partial class App : Application
{
}
