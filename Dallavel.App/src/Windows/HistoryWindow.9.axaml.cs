/*
 * Avalonia window whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
    }
}
