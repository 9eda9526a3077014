/*
 * Runs the session-history window. It builds a HistoryViewModel from the recording, transcript,
 * database, engine-registry and cloud-gateway dependencies, hands it the detail scroll region, and
 * loads the session list once the window opens. Paging, view switching, chat replies, deletion,
 * export and model downloads are passed on to that view model, often without awaiting the returned
 * task. The code-behind keeps only a little state of its own: the expanded group-header detail
 * text, and a recording-header flag that is cleared on every session selection. It also builds the
 * session list items and the detail header presenters in code, with localized text bound from
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Layout;
using Dallavel.App.Services;
using Dallavel.App.Services.Export;
using Dallavel.App.ViewModels;
using Dallavel.App.Views;
using Dallavel.Cloud.Gateway;
using Dallavel.Core.Services;
using Dallavel.Infrastructure;
using Dallavel.Infrastructure.Sqlite;
using Dallavel.Infrastructure.Sqlite.Repositories;
using SqliteConn = Dallavel.Infrastructure.Sqlite.SqliteConnection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dallavel.App.Windows;

/// <summary>
/// 会话历史窗口 — 类似 AionUi 的单列设计
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Resolves every dependency from the IoC container, builds a default registry from an empty
    /// list and creates a fresh gateway, then chains to the main constructor. Afterwards it
    /// registers the window a second time, under its own type rather than as Window.
    /// </summary>
    public HistoryWindow() : this(IoC.Get<IRecordingService>(), IoC.Get<ITranscriptRepository>(), IoC.Get<SqliteConn>(), EngineBuilder.BuildAll(new List<string>()).Registry, new CloudGateway(new HttpClient(), new EngineCatalogService(new HttpClient(), Core.Paths.Engines)))
    {
        IoC.RegisterSingleton(this);
    }

    public HistoryWindow(IRecordingService recordingService, ITranscriptRepository transcriptRepository, SqliteConn db, IEngineRegistry? engineRegistry = null, CloudGateway? cloudGateway = null)
    {
        IoC.RegisterSingleton<Window>(this);
        // The XAML must load before the FindControl calls below; until then the named controls
        // don't exist and every lookup returns null.
        AvaloniaXamlLoader.Load(this);
        _recordingService = recordingService;
        _transcriptRepository = transcriptRepository;
        _db = db;
        // A null registry or gateway falls back to the same defaults the parameterless constructor
        // builds, so the view model always receives non-null instances.
        _engineRegistry = engineRegistry ?? EngineBuilder.BuildAll(new List<string>()).Registry;
        _cloudGateway = cloudGateway ?? new CloudGateway(new HttpClient(), new EngineCatalogService(new HttpClient(), Core.Paths.Engines));
        DataContext = new HistoryViewModel(recordingService, transcriptRepository, _db, _engineRegistry, _cloudGateway);

        // 绑定详情区域（新增）
        var detailScroll = this.FindControl<ScrollViewer>("DetailScrollViewer");
        var messageContainer = this.FindControl<StackPanel>("MessageContainer");
        // If either named control is missing, the detail region is silently left unbound.
        if (detailScroll != null && messageContainer != null)
            _viewModel.BindDetailRegion(detailScroll, messageContainer);

        // 输入栏（加载时显示禁用状态）
        UpdateInputBarState();

        // Loading waits for Opened rather than running in the constructor, so the async load
        // starts only after the window is shown.
        Opened += OnOpened;
        _viewModel.SessionSelected += OnSessionSelected;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        await _viewModel.LoadAsync();
    }

    private void OnSessionDeleted(object? sender, Session session)
    {
        // The task is discarded, so the handler returns before the deletion finishes.
        _ = _viewModel.DeleteSessionAsync(session);
    }

    private void OnHeaderClicked(object? sender, EventArgs e)
    {
        string detail;
        // The sender is the data item itself, a Session or a GroupBy. Any other sender is ignored.
        if (sender is Session session)
            detail = BuildGroupDetail(session);
        else if (sender is GroupBy group)
            detail = BuildGroupDetail(group);
        else
            return;

        // Toggle: 点击已展开的就折叠，点击未展开的就展开
        if (detail == _expandedGroupDetail)
            _expandedGroupDetail = null;
        else
            _expandedGroupDetail = detail;

        // Runs after the field changes, so the headers re-read the new expansion state.
        _viewModel.RefreshHeaderExpansion();
    }

    private string? BuildGroupDetail(Session? session)
    {
        if (session == null) return null;
        var sessions = _viewModel.Sessions.ToList();
        // Matches by title against the loaded Sessions list only. For example, three "Meeting"
        // sessions of 30, 45 and 90 seconds give a total of 165, shown as "2m".
        var sameTitle = sessions.Where(s => s.Title == session.Title).ToList();
        // Each Id must have at least eight characters for the [..8] slice. A CreatedAt of 0 or
        // less prints "N/A"; otherwise the Unix milliseconds are shown at a fixed UTC+8 offset.
        return $"Sessions: {string.Join(", ", sameTitle.Select(s => s.Id[..8]))}\nTotal duration: {FormatSeconds(sameTitle.Sum(s => s.DurationSeconds))}\nDate: {(session.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(session.CreatedAt).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd") : "N/A")}";
    }

    private string? BuildGroupDetail(GroupBy? group)
    {
        // Groups with one session or none produce no detail text, which the header toggle treats
        // as collapsed.
        if (group == null || group.Sessions == null || group.Sessions.Count <= 1) return null;
        var sameTitle = group.Sessions;
        return $"Sessions: {string.Join(", ", sameTitle.Select(s => s.Id[..8]))}\nTotal duration: {FormatSeconds(sameTitle.Sum(s => s.DurationSeconds))}\nDate: {(group.Date.HasValue ? group.Date.Value.ToString("yyyy-MM-dd") : "N/A")}";
    }

    /// <summary>
    /// Integer division truncates: 59 gives "59s", 60 and 119 both give "1m", and negative values
    /// fall into the seconds branch.
    /// </summary>
    private static string FormatSeconds(int seconds)
    {
        if (seconds < 60) return $"{seconds}s";
        return $"{seconds / 60}m";
    }

    private void OnSessionSelected(object? sender, Session session)
    {
        // DetailPane.IsVisible 由 ViewModel.IsDetailVisible 绑定驱动，不再手动设置
        UpdateInputBarState();
        // Cleared so that the newly selected session can get its recording header again.
        _recordingHeaderAdded = false;
    }

    private void UpdateInputBarState()
    {
        var input = this.FindControl<TextBox>("InputBox");
        var send = this.FindControl<Button>("SendButton");
        if (input == null || send == null || MainContentGrid == null) return;

        if (_viewModel.IsChatSession)
        {
            input.IsEnabled = true;
            input.Watermark = "Reply...";
        }
        else
        {
            input.IsEnabled = false;
            input.Watermark = "Select a recording to chat";
            // The text is cleared so that a draft is not carried into a non-chat session.
            input.Text = "";
        }
    }

    private async void OnSendClick(object? sender, RoutedEventArgs e)
    {
        await TrySendAsync();
    }

    private async void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter without Ctrl sends. Ctrl+Enter stays unhandled and reaches the TextBox.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Control) == 0)
        {
            e.Handled = true;
            await TrySendAsync();
        }
    }

    private async Task TrySendAsync()
    {
        // Blocks a second send while one is in flight, and any send outside a chat session.
        if (_viewModel.IsSending || !_viewModel.IsChatSession) return;

        var input = this.FindControl<TextBox>("InputBox");
        if (input == null) return;

        var text = input.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // The box is cleared before the await, so a repeated Enter during sending finds empty text
        // and returns.
        input.Text = "";
        await _viewModel.SendMessageAsync(text);
    }

    private async void OnDownloadModelClick(object? sender, RoutedEventArgs e)
    {
        // The Tag holds the model identifier and doubles as the button's original caption.
        if (sender is not Button btn || btn.Tag is not string model) return;
        // Progress text is written only over string content; buttons with other content keep their
        // visuals but are still disabled.
        if (btn.Content is string) btn.Content = "⏳ Downloading...";
        btn.IsEnabled = false;
        try
        {
            var ok = await LocalModelDownloader.DownloadPresetAsync(
                model,
                p =>
                {
                    if (btn.Content is string)
                    {
                        // Only the checking and extracting stages get fixed captions; every other
                        // stage shows the reported message as it is.
                        var msg = p.Stage switch { "checking" => "Checking...", "downloading" => p.Message, "extracting" => "Extracting...", "reusing" => p.Message, "error" => p.Message, _ => p.Message };
                        btn.Content = $"⏳ {msg}";
                    }
                });
            // On success the caption becomes the model name and the message area re-renders. On
            // failure the Tag text is restored.
            if (ok)
            {
                btn.Content = model;
                // 下载完成 → 直接刷新消息区域（走组件化渲染）
                _ = _viewModel.ReloadMessagesAsync();
            }
            else if (btn.Content is string)
                btn.Content = btn.Tag as string;
        }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>
    /// Pages are 1-based, so page 1 has no previous page.
    /// </summary>
    private void OnPrevPageClick(object? sender, RoutedEventArgs e) { if (_viewModel.CurrentPage > 1) { _viewModel.CurrentPage--; _ = _viewModel.LoadAsync(); } }
    private void OnNextPageClick(object? sender, RoutedEventArgs e) { if (_viewModel.CurrentPage < _viewModel.TotalPages) { _viewModel.CurrentPage++; _ = _viewModel.LoadAsync(); } }
    private void OnPrevPageGroupClick(object? sender, RoutedEventArgs e) { if (_viewModel.CurrentPageGroup > 0) { _viewModel.CurrentPageGroup--; _ = _viewModel.LoadAsync(); } }
    /// <summary>
    /// Page groups are 0-based: with TotalPageGroups of 3, the valid groups are 0 to 2.
    /// </summary>
    private void OnNextPageGroupClick(object? sender, RoutedEventArgs e) { if (_viewModel.CurrentPageGroup < _viewModel.TotalPageGroups - 1) { _viewModel.CurrentPageGroup++; _ = _viewModel.LoadAsync(); } }

    private void OnViewRecordingClick(object? sender, RoutedEventArgs e)
        => _viewModel.ViewMode = HistoryViewMode.Recording;
    private void OnViewTranscriptClick(object? sender, RoutedEventArgs e)
        => _viewModel.ViewMode = HistoryViewMode.Transcript;

    // ── 回到长录音视图 ──

    private void OnBackToGrouped(object? sender, PointerPressedEventArgs e)
    {
        // ViewMode 变化会触发 DetailPane.IsVisible 自动更新
        _viewModel.ViewMode = HistoryViewMode.Recording;
        // Clearing the chunk selection and the filter makes the recording view show everything
        // again.
        _viewModel.SelectedChunk = null;
        _viewModel.CurrentChunkFilter = null;
    }

    // ── 键盘处理全局快捷键 ──

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Delete → 删除选中的会话
        if (e.Key == Key.Delete && _viewModel.SelectedSession != null)
        {
            // Delete acts only when a session is selected; it marks the event handled and skips
            // the base handler.
            _ = _viewModel.DeleteSessionAsync(_viewModel.SelectedSession);
            e.Handled = true;
            return;
        }

        // Esc → 返回列表（清空选中状态）
        if (e.Key == Key.Escape)
        {
            // Escape clears the selection and then still falls through to the base handler.
            _viewModel.SelectedSession = null;
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    private void OnDetailSwapClicked(object? sender, RoutedEventArgs e)
        => _viewModel.DetailTabMode = _viewModel.DetailTabMode == DetailTab.Transcript ? DetailTab.Recording : DetailTab.Transcript;

    private void OnForkClicked(object? sender, RoutedEventArgs e)
    {
    }

    private void ChatContextClicked(object? sender, RoutedEventArgs e)
    {
        // The Tag action string comes from CreateChatMenuItem. Delete acts on SelectedSession, not
        // on the row that was right-clicked.
        if (sender is not MenuItem mi || mi.Tag is not string action) return;
        switch (action)
        {
            case "rename":
                break;
            case "export":
                _ = _viewModel.ExportAsync();
                break;
            case "delete":
                if (_viewModel.SelectedSession != null)
                    _ = _viewModel.DeleteSessionAsync(_viewModel.SelectedSession);
                break;
        }
    }

    // ── 会话列表项模板 ──

    private Control BuildSessionItem()
    {
        // Each call builds a new item control whose bindings resolve against the session the list
        // assigns as its DataContext.
        var menu = new ContextMenu();
        menu.Items.Add(CreateChatMenuItem("loc_26ddc38f7d1e", "rename"));
        menu.Items.Add(CreateChatMenuItem("loc_61cfa32589d6", "export"));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateChatMenuItem("loc_ff852de52d1f", "delete"));

        var title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindItemForeground(title);

        var time = new TextBlock { FontSize = 10 };
        // Shown as month-day hour:minute, with no year.
        time.Bind(TextBlock.TextProperty, new Binding("StartTime") { StringFormat = "{0:MM-dd HH:mm}" });
        BindItemForeground(time);

        var engine = new TextBlock { FontSize = 10 };
        engine.Bind(TextBlock.TextProperty, new Binding("Engine.DisplayName"));
        BindItemForeground(engine);

        var suffix = new TextBlock { FontSize = 10 };
        // Bound through a resource observable, so the text updates whenever the resource changes.
        suffix.Bind(TextBlock.TextProperty, suffix.GetResourceObservable("loc_3b5110664aa4"));
        BindItemForeground(suffix);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.65 };
        meta.Children.Add(time);
        meta.Children.Add(new TextBlock { Text = "·", FontSize = 10 });
        meta.Children.Add(engine);
        meta.Children.Add(suffix);

        // A transparent background makes the whole padded area hit-testable, so right-clicking
        // anywhere on the row opens the menu.
        return new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 8, 6, 8),
            ContextMenu = menu,
            Child = new StackPanel { Spacing = 5, Children = { title, meta } }
        };
    }

    private MenuItem CreateChatMenuItem(string headerKey, string action)
    {
        var item = new MenuItem { Tag = action };
        // The header text follows the resource key, so menu labels update along with the
        // resources.
        item.Bind(MenuItem.HeaderProperty, item.GetResourceObservable(headerKey));
        item.Click += ChatContextClicked;
        return item;
    }

    private static void BindItemForeground(TextBlock text)
    {
        // The text takes its Foreground from the enclosing ListBoxItem, so the item's selection
        // and hover colours reach the text.
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
        });
    }

    // ── 详情头部模板 ──

    private Control BuildRecordingHeader() => BuildHeaderPresenter("RecordingHeader", "RecordingHeaderTemplate");

    private Control BuildTranscriptHeader() => BuildHeaderPresenter("TranscriptHeader", "TranscriptHeaderTemplate");

    private Control BuildHeaderPresenter(string path, string templateKey)
    {
        var presenter = new ContentControl();
        presenter.Bind(ContentControl.ContentProperty, new Binding(path));
        // If the key is missing or isn't an IDataTemplate, the template is null and the presenter
        // falls back to its default rendering.
        presenter.ContentTemplate = this.FindResource(templateKey) as IDataTemplate;
        return presenter;
    }
}
