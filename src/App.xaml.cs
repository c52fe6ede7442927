using System.Windows;

namespace ZalreFen;

public partial class App : System.Windows.Application
{
}
