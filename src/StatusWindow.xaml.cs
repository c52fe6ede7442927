using System.Windows;

namespace ZalreFen;

/// <summary>
/// Read-only view of the AppState that MainWindow hands in as DataContext.
/// </summary>
public partial class StatusWindow : Window
{
    public StatusWindow()
    {
        InitializeComponent();
    }
}
