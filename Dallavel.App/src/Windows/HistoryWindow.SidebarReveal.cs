/*
 * Loads the history window's markup, scrolls the sidebar list to a given tree row and handles the
 * conversation context menu. Revealing a row runs later on the UI thread. When the row has no
 * container yet, it jumps to an estimated offset and retries. Menu actions first make the clicked
 * conversation current on the view model, then run its commands.
 */
using System;
using Avalonia;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using LibraryItem = Dallavel.Application.LibraryItem;
using FolderOption = Dallavel.App.ViewModels.FolderOption;
using HistoryViewModel = Dallavel.App.ViewModels.HistoryViewModel;
using LibraryTreeRow = Dallavel.App.ViewModels.LibraryTreeRow;
using MarkdownRenderer = Dallavel.App.Rendering.MarkdownRenderer;
using MeetingConversation = Dallavel.Application.MeetingConversation;
using MeetingMessage = Dallavel.Application.MeetingMessage;
using LocalizationService = Dallavel.App.Platform.LocalizationService;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    private static void PopulateTrampoline(HistoryWindow window)
    {
        // When an override is set, it replaces loading entirely and Populate is not called.
        if (PopulateOverride != null) { PopulateOverride(window); return; }
        Populate(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), window);
    }

    // Finds the row by identity and scrolls the sidebar until its container is realized and in view.
    private void RevealSidebarRow(LibraryTreeRow row, int attempts = 2)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is not HistoryViewModel vm || this.FindControl<ListBox>("SidebarList") is not { Scroll: ScrollViewer sv } list) return;
            int index = vm.SidebarRows.IndexOf(row); if (index < 0) return;
            if (list.ContainerFromItem(row) is { } c)
            {
                // Scroll only when the row is not fully inside the viewport.
                double top = c.TranslatePoint(default, sv)?.Y ?? -1;
                // A null translation becomes -1, so an unknown position also triggers
                // ScrollIntoView.
                if (top < 0 || top + c.Bounds.Height > sv.Viewport.Height) list.ScrollIntoView(row);
                return;
            }
            if (attempts <= 0) return;
            var realized = list.GetRealizedContainers().Select(list.IndexFromContainer).Where(i => i >= 0).ToList();
            // The estimate assumes realized rows share the viewport evenly. For example, with
            // realized indices 10 to 19, a viewport of 500, an offset of 1000 and a target index
            // of 40, it computes 1000 + (40 - 14.5) * 50 = 2275. With nothing realized, it centres
            // on the row's proportional share of the extent.
            double target = realized.Count > 0 && sv.Viewport.Height > 0
                ? sv.Offset.Y + (index - (realized.Min() + realized.Max()) / 2.0) * (sv.Viewport.Height / Math.Max(1, realized.Count))
                : sv.Extent.Height * index / Math.Max(1, vm.SidebarRows.Count) - sv.Viewport.Height / 2;
            // Clamping keeps the offset between 0 and the last scrollable position.
            sv.Offset = sv.Offset.WithY(Math.Clamp(target, 0, Math.Max(0, sv.Extent.Height - sv.Viewport.Height)));
            // With the default of 2 attempts, there are at most three passes.
            RevealSidebarRow(row, attempts - 1);
        });
    }

    // The conversation menu selects the conversation, then renames, exports or deletes it.
    private async void ConversationMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || sender is not MenuItem { DataContext: MeetingConversation conversation } item || vm.Asking) return;
        vm.Conversation = conversation;
        switch (item.Tag as string)
        {
            case "rename":
                string? name = await PromptName(LocalizationService.T("重命名对话", "Rename conversation"), conversation.Title, null, false);
                // A cancelled prompt returns null. A conversation switch during the await also
                // aborts the rename.
                if (name == null || vm.Conversation?.Id != conversation.Id) return;
                vm.ConversationTitle = name;
                vm.RenameConversationCommand.Execute(null);
                break;
            case "export": vm.ExportConversationCommand.Execute(null); break;
            case "delete": await vm.DeleteConversationCommand.ExecuteAsync(null); break;
        }
    }

}
