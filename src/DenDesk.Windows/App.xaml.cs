using System.Windows;

namespace DenDesk.Windows;

public partial class App : Application
{
}
