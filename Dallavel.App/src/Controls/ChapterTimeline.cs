using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dallavel.App.Platform;
using Dallavel.Core.Logic;

namespace Dallavel.App.Controls;

/// <summary>
/// The player's chapter rail: a strip laid to the same time axis as the waveform above it
/// (through the same segment math, driven by the same playhead), each bar wide over the seconds that
/// chapter's arc covers, and the row under it naming the chapter the filled part has reached.
/// </summary>
public sealed class ChapterTimeline : StackPanel
{
	public static readonly StyledProperty<IReadOnlyList<SummaryChapter>?> ChaptersProperty = ChapterListView.ChaptersProperty.AddOwner<ChapterTimeline>();
	public static readonly StyledProperty<DateTimeOffset?> RecordingStartProperty = ChapterListView.RecordingStartProperty.AddOwner<ChapterTimeline>();
	public static readonly StyledProperty<double> DurationProperty = ChapterListView.DurationProperty.AddOwner<ChapterTimeline>();
	public static readonly StyledProperty<double> PositionProperty = ChapterListView.PositionProperty.AddOwner<ChapterTimeline>();
	public static readonly StyledProperty<bool> IsPlayingProperty = ChapterListView.IsPlayingProperty.AddOwner<ChapterTimeline>();
	public static readonly StyledProperty<bool> ShowCaptionProperty =
		AvaloniaProperty.Register<ChapterTimeline, bool>(nameof(ShowCaption), true);
	public static readonly StyledProperty<double> TrackInsetProperty =
		AvaloniaProperty.Register<ChapterTimeline, double>(nameof(TrackInset));

	/// <summary>The rail's own strip is asking to start the chapter under the mouse.</summary>
	public static readonly RoutedEvent<ChapterEventArgs> ChapterClickedEvent =
		RoutedEvent.Register<ChapterTimeline, ChapterEventArgs>(nameof(ChapterClicked), RoutingStrategies.Bubble);

	public IReadOnlyList<SummaryChapter>? Chapters
	{
		get => GetValue(ChaptersProperty);
		set => SetValue(ChaptersProperty, value);
	}

	public DateTimeOffset? RecordingStart
	{
		get => GetValue(RecordingStartProperty);
		set => SetValue(RecordingStartProperty, value);
	}

	public double Duration
	{
		get => GetValue(DurationProperty);
		set => SetValue(DurationProperty, value);
	}

	public double Position
	{
		get => GetValue(PositionProperty);
		set => SetValue(PositionProperty, value);
	}

	public bool IsPlaying
	{
		get => GetValue(IsPlayingProperty);
		set => SetValue(IsPlayingProperty, value);
	}

	public bool ShowCaption
	{
		get => GetValue(ShowCaptionProperty);
		set => SetValue(ShowCaptionProperty, value);
	}

	public double TrackInset
	{
		get => GetValue(TrackInsetProperty);
		set => SetValue(TrackInsetProperty, value);
	}

	public event EventHandler<ChapterEventArgs>? ChapterClicked
	{
		add => AddHandler(ChapterClickedEvent, value);
		remove => RemoveHandler(ChapterClickedEvent, value);
	}

	/// <summary>The chapters as drawn.</summary>
	public IReadOnlyList<ChapterSpan> Spans { get; private set; } = [];

	private readonly Strip _strip;
	private readonly Grid _caption;
	private readonly TextBlock _number;
	private readonly TextBlock _title;
	private readonly TextBlock _gist;
	private int _hovered = -1;

	public ChapterTimeline()
	{
		Spacing = 3;
		IsVisible = false;
		_strip = new Strip(this);
		_number = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
		_title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, MaxWidth = 320, Margin = new Thickness(0, 0, 8, 0),
			TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
		_gist = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
		_number.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("PawTextSecondaryBrush"));
		_title.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("PawTextBrush"));
		_gist.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("PawTextSecondaryBrush"));
		_caption = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
		Grid.SetColumn(_title, 1);
		Grid.SetColumn(_gist, 2);
		_caption.Children.Add(_number);
		_caption.Children.Add(_title);
		_caption.Children.Add(_gist);
		Children.Add(_strip);
		Children.Add(_caption);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// Only these change where the bars fall. The rest only change what is lit or shown.
		if (change.Property == ChaptersProperty || change.Property == RecordingStartProperty || change.Property == DurationProperty)
			Place();
		else if (change.Property == PositionProperty || change.Property == IsPlayingProperty
			|| change.Property == TrackInsetProperty || change.Property == ShowCaptionProperty)
			Refresh();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Language changes re-render the chapter count. Unsubscribing on detach stops the service
		// reaching a control that is off screen.
		LocalizationService.LanguageChanged += Refresh;
		Place();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		LocalizationService.LanguageChanged -= Refresh;
		base.OnDetachedFromVisualTree(e);
	}

	/// <summary>The chapters laid onto the seconds the recording runs, and the chrome redrawn for them.</summary>
	private void Place()
	{
		// Without a recording start there is nothing to lay the chapters against, so the rail
		// stays empty and hidden.
		Spans = RecordingStart is { } start
			? SummaryChapters.Spans(Chapters, SummaryChapters.SecondsOfDay(start.LocalDateTime), Duration)
			: [];
		// The old hovered index may not exist in the new spans, and Hover and Refresh index Spans
		// with it.
		_hovered = -1;
		IsVisible = Spans.Count > 0;
		Refresh();
	}

	/// <summary>The chapter the filled part of the strip has reached, while there is one to read.</summary>
	private int Current => IsPlaying || Position > 0 ? SummaryChapters.Current(Position, Spans)?.Index ?? -1 : -1;

	/// <summary>
	/// The caption straight away - the point of the rail is reading what the reading says - and its '3/12'
	/// beside it, against the same numbering the pages use, because the chapters are that summary's.
	/// </summary>
	private void Refresh()
	{
		_strip.InvalidateVisual();
		_caption.IsVisible = ShowCaption;
		// A hovered chapter takes the caption over the one the playhead has reached.
		int index = _hovered >= 0 ? _hovered : Current;
		if (index >= 0 && index < Spans.Count)
		{
			// Numbering is 1-based, so index 2 of 12 reads "3/12".
			_number.Text = $"{index + 1}/{Spans.Count}";
			_title.Text = Spans[index].Title;
			_gist.Text = Spans[index].Gist;
		}
		else
		{
			// With no chapter reached or hovered, the caption counts chapters, with a singular
			// form for one.
			_number.Text = LocalizationService.T($"{Spans.Count} 个章节", Spans.Count == 1 ? "1 chapter" : $"{Spans.Count} chapters");
			_title.Text = _gist.Text = "";
		}
		// An empty title is hidden so its right margin doesn't push the gist away from the number.
		_title.IsVisible = _title.Text!.Length > 0;
	}

	/// <summary>
	/// The rectangle a chapter's bar draws in - its start and end laid to the strip's width. Each place
	/// has its own inset to spend: the rail's strip fills the card, the waveform's control is wider than
	/// the axis it fills.
	/// </summary>
	public static Rect Segment(ChapterSpan span, double duration, double width, double inset = 0, double height = 5, double top = 0)
	{
		// The axis is the width left after an inset on each side, never negative. With width 400
		// and inset 10 the axis is 380.
		double axis = Math.Max(0, width - 2 * inset);
		// A zero-sized rect means "draw nothing". Render skips bars of width zero or less, so no
		// duration or no room draws an empty strip.
		if (duration <= 0 || axis <= 0)
			return default;
		// For a 600 s recording, a chapter spanning 60 to 120 s starts at 10 + 60/600 * 380 = 48.
		double x = inset + span.Start / duration * axis;
		// The 2 px subtracted is the gap between neighbours, giving 380 * 0.1 - 2 = 36. Very short
		// chapters still get 3 px, so they can overlap the next bar.
		double w = Math.Max(3, (span.End - span.Start) / duration * axis - 2);
		// The width is cut so no bar runs past the axis end (10 + 380 - 48 = 332 here).
		return new Rect(x, top, Math.Min(w, Math.Max(0, inset + axis - x)), height);
	}

	/// <summary>
	/// The chapters' arcs as one bar under the waveform, each bar's length the share of the recording its
	/// arc covers. Bars keep a two-pixel gap so neighbours don't read as one, and a bar is drawn at no less
	/// than three pixels.
	/// </summary>
	private sealed class Strip : Control
	{
		private const double BarHeight = 5;
		private readonly ChapterTimeline _owner;

		public Strip(ChapterTimeline owner)
		{
			_owner = owner;
			Height = 13;
			Cursor = new Cursor(StandardCursorType.Hand);
		}

		/// <summary>
		/// A missing or non-brush theme resource falls back to a fixed colour.
		/// </summary>
		private IBrush Brush(string key, IBrush fallback) =>
			this.TryFindResource(key, ActualThemeVariant, out object? resource) && resource is IBrush brush ? brush : fallback;

		private int IndexAt(Point point)
		{
			IReadOnlyList<ChapterSpan> spans = _owner.Spans;
			// Walking from the last bar back lets a later bar win where a widened short bar
			// overlaps it.
			for (int i = spans.Count - 1; i >= 0; i--)
			{
				Rect rect = Segment(spans[i], _owner.Duration, Bounds.Width, _owner.TrackInset, BarHeight);
				// The 1 px slack on each side splits the 2 px gap between neighbours, so every
				// point between bars picks one.
				if (point.X >= rect.X - 1 && point.X <= rect.Right + 1)
					return i;
			}
			return -1;
		}

		public override void Render(DrawingContext context)
		{
			// A transparent wash over the whole strip, so the gaps between the drawn bars still take the pointer.
			context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
			IBrush accent = Brush("PawAccentBrush", Brushes.DodgerBlue);
			IBrush muted = Brush("PawTextSecondaryBrush", Brushes.Gray);
			int current = _owner.Current;
			// The 5 px bar sits centred in the 13 px strip, 4 px from the top.
			double top = (Bounds.Height - BarHeight) / 2;
			foreach (ChapterSpan span in _owner.Spans)
			{
				Rect rect = Segment(span, _owner.Duration, Bounds.Width, _owner.TrackInset, BarHeight, top);
				if (rect.Width <= 0)
					continue;
				IBrush brush = span.Index == current || span.Index == _owner._hovered ? accent : muted;
				// Current is full strength, hovered .45, the rest .28.
				double opacity = span.Index == current ? 1 : span.Index == _owner._hovered ? .45 : .28;
				using (context.PushOpacity(opacity))
					context.DrawRectangle(brush, null, new RoundedRect(rect, 2.5));
			}
		}

		protected override void OnPointerMoved(PointerEventArgs e)
		{
			base.OnPointerMoved(e);
			Hover(IndexAt(e.GetPosition(this)));
		}

		protected override void OnPointerExited(PointerEventArgs e)
		{
			base.OnPointerExited(e);
			Hover(-1);
		}

		/// <summary>The caption follows the chapter under the mouse, the bar over it brightens, and a tip names where it starts.</summary>
		private void Hover(int index)
		{
			if (index == _owner._hovered)
				return;
			_owner._hovered = index;
			ToolTip.SetTip(this, index < 0 ? null : SummaryChapters.Clock(_owner.Spans[index].Start) + "  " + _owner.Spans[index].Title);
			_owner.Refresh();
		}

		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			base.OnPointerPressed(e);
			// Only the left button starts a chapter.
			if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				return;
			int index = IndexAt(e.GetPosition(this));
			if (index < 0)
				return;
			// Marked handled so the press over a bar isn't also taken by controls further up.
			e.Handled = true;
			_owner.RaiseEvent(new ChapterEventArgs(ChapterClickedEvent, _owner.Spans[index]));
		}
	}
}
