using System.Windows;

namespace Capturador_de_paquetes;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
