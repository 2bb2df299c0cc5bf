using System.Windows;

namespace LanteZa;

public partial class App : Application
{
}
