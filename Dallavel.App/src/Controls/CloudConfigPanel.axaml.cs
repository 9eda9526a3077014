/*
 * Avalonia user control whose constructor only loads its layout from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Controls;

public partial class CloudConfigPanel : UserControl
{
    public CloudConfigPanel()
    {
        // Without this call, nothing declared in the markup is created.
        InitializeComponent();
    }

}
