/*
 * Window that loads its markup, then binds to history data built by the application's AppStrings.
 */
using Avalonia.Controls;
using Dallavel.App;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        DataContext = VeldalioApplication.AppStrings.CreateHistory();
    }
}
