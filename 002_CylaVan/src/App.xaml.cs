using System.Windows;

namespace CylaVan;

/// <summary>
/// The program's start.
/// </summary>
public partial class App : Application
{
}
