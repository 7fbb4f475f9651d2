/*
 * Builds render trees by hand for small display pieces of the pages: an icon, a settings section,
 * a status banner, an elapsed time, transcript and exchange rows, and audio level meters.
 * ExchangeRow nests IconComponent, LoadingSpinner and MarkdownView and passes their parameters by
 * name, so those names must match the target properties. TimerDisplay and AudioMetersView each own
 * a Timer that re-renders them through InvokeAsync, and each disposes it when the component is
 * removed. The rest render only from their parameters and keep no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
///     A Material Symbols icon, or an emoji shown as text. Parameters that pages pass under names it does not
///     declare are kept as attributes of the icon, as NavLink does.
/// </summary>
public sealed class IconComponent : ComponentBase
{
    [Parameter] public string? IconName { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public int Size { get; set; } = 16;
    [Parameter] public string? ExtraClass { get; set; }
    /// <summary>
    /// Any attribute a page passes that matches no parameter above lands here, so extra parameters
    /// don't throw.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Added before the fixed attributes, so a class, style or aria-hidden passed by a page is
        // overridden by the values below, as the later duplicate wins in Blazor; entries with an
        // empty key are skipped and a null dictionary adds nothing.
        builder.AddMultipleAttributes(1, AdditionalAttributes?.Where(attribute => attribute.Key.Length > 0));
        // Trim drops the trailing space when ExtraClass is null or empty.
        builder.AddAttribute(2, "class", ("app-material-icon material-symbols-outlined " + ExtraClass).Trim());
        builder.AddAttribute(3, "style", $"font-size:{Size}px");
        builder.AddAttribute(4, "aria-hidden", "true");
        // Icon takes precedence over IconName; the content is text, so an emoji shows as itself
        // and a symbol name as its glyph.
        builder.AddContent(5, Icon ?? IconName);
        builder.CloseElement();
    }
}

/// <summary>A titled settings section around its content.</summary>
public sealed class SectionHeader : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-section");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "text-muted");
        builder.AddContent(6, Subtitle);
        builder.CloseElement();
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>A one-line status banner: a title, a detail and a tone class.</summary>
public sealed class ParameterBanner : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Detail { get; set; }
    [Parameter] public string? Tone { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Tone goes straight into the class name: Tone "warning" gives "status-banner
        // tone-warning".
        builder.AddAttribute(1, "class", "status-banner tone-" + Tone);
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddContent(5, Detail);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>Elapsed time from Start to End, or to now while End is unset, refreshed every second.</summary>
public sealed class TimerDisplay : ComponentBase, IDisposable
{
    private Timer? _timer;

    [Parameter] public DateTimeOffset? Start { get; set; }
    [Parameter] public DateTimeOffset? End { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The timer fires on a pool thread, so InvokeAsync moves the re-render onto the component's
    /// dispatcher; the first tick comes after one second.
    /// </summary>
    protected override void OnInitialized() =>
        _timer = new Timer(_ => InvokeAsync(StateHasChanged), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no Start it shows zero; once End is set the value stops growing even though the
        // timer keeps ticking.
        var elapsed = Start is null ? TimeSpan.Zero : (End ?? DateTimeOffset.Now) - Start.Value;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "timer");
        // Hours appear only from one hour on: 90 seconds shows 01:30, 3,725 seconds shows 1:02:05.
        builder.AddContent(2, elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss"));
        builder.CloseElement();
    }

    /// <summary>
    /// Stopping the timer here keeps it from re-rendering a component that has left the page.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}

/// <summary>One transcript segment: speaker, time and text, or its error.</summary>
public sealed class TranscriptEntryView : ComponentBase
{
    [Parameter] public TranscriptSegment? Segment { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Segment is null) return;
        builder.OpenElement(0, "div");
        // The speaker value's name in lower case becomes a CSS hook, one class per kind of
        // speaker.
        builder.AddAttribute(1, "class", "transcript-entry speaker-" + Segment.Speaker.ToString().ToLowerInvariant());
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "transcript-speaker");
        builder.AddContent(4, Segment.SpeakerLabel);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "transcript-time");
        builder.AddContent(7, Segment.Timestamp.ToString("HH:mm:ss"));
        builder.CloseElement();
        builder.OpenElement(8, "div");
        // An error replaces the text and marks it with text-danger.
        builder.AddAttribute(9, "class", Segment.Error is null ? "transcript-text" : "transcript-text text-danger");
        builder.AddContent(10, Segment.Error ?? Segment.Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>One AI exchange: what was asked and the answer, rendered as Markdown.</summary>
public sealed class ExchangeRow : ComponentBase
{
    [Parameter] public Exchange? Exchange { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public bool IsLast { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Exchange is null) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", IsLast ? "exchange-row last" : "exchange-row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "exchange-question");
        builder.OpenComponent<IconComponent>(4);
        // Parameters go by name as strings, so renaming Icon or Size on IconComponent fails only
        // at render time.
        builder.AddComponentParameter(5, "Icon", Icon);
        builder.AddComponentParameter(6, "Size", 14);
        builder.CloseComponent();
        // The leading space separates the icon from the label.
        builder.AddContent(7, " " + Exchange.Label + ": " + Exchange.Question);
        builder.CloseElement();
        // Error wins over pending, and pending over the answer, so a failed exchange never shows a
        // spinner or an empty answer.
        if (Exchange.Error is not null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "exchange-error text-danger");
            builder.AddContent(10, Exchange.Error);
            builder.CloseElement();
        }
        else if (Exchange.IsPending)
        {
            builder.OpenComponent<LoadingSpinner>(11);
            // "sm" becomes the spinner's class spinner-sm.
            builder.AddComponentParameter(12, "Size", "sm");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MarkdownView>(13);
            builder.AddComponentParameter(14, "Text", Exchange.Answer);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}

/// <summary>Live level meters of the microphone and system audio, refreshed four times a second.</summary>
public sealed class AudioMetersView : ComponentBase, IDisposable
{
    private Timer? _timer;

    [Inject] private IAudioCaptureService Capture { get; set; } = default!;

    protected override void OnInitialized() =>
        _timer = new Timer(_ => InvokeAsync(StateHasChanged), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "audio-meters");
        // The literal sequence numbers repeat on each pass, which Blazor's diff accepts for a loop
        // of fixed shape.
        foreach (var source in new[] { AudioSource.Microphone, AudioSource.System })
        {
            // Null while the source isn't being captured; the meter then renders empty and not
            // clipping.
            var meter = Capture.GetLevel(source);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "audio-meter " + source.ToString().ToLowerInvariant());
            builder.AddAttribute(4, "title", source.ToString());
            builder.OpenElement(5, "div");
            // Clipping means the last frame's peak reached 0.99 or more.
            builder.AddAttribute(6, "class", meter?.IsClipping() == true ? "audio-meter-fill clipping" : "audio-meter-fill");
            // The RMS level can pass 1 when the gain is above 1, so the width is capped at 100%; a
            // level of 0.234 renders as width:23%.
            builder.AddAttribute(7, "style", $"width:{Math.Min(100d, (meter?.GetLevel() ?? 0d) * 100d):0}%");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Disposing the timer ends the polling of the capture service.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
