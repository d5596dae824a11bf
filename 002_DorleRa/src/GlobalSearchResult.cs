/*
 * Carries one global search hit: display text, a module key, a preset term and two accent brushes.
 * The brushes are resolved from the given token keys at construction, so an unknown token comes
 * out magenta.
 */
using System.Windows.Media;

namespace DorleRa;

public sealed class GlobalSearchResult
{
    public string Title { get; }
    public string Subtitle { get; }
    public string TypeLabel { get; }
    public string IconKey { get; }
    public Brush AccentBrush { get; }
    public Brush AccentSoftBrush { get; }
    public string ModuleKey { get; }
    public string PresetTerm { get; }

    public GlobalSearchResult(
        string title,
        string subtitle,
        string typeLabel,
        string iconKey,
        string accentTokenKey,
        string accentSoftTokenKey,
        string moduleKey,
        string presetTerm)
    {
        Title = title;
        Subtitle = subtitle;
        TypeLabel = typeLabel;
        IconKey = iconKey;
        AccentBrush = ShellBrush.Token(accentTokenKey);
        AccentSoftBrush = ShellBrush.Token(accentSoftTokenKey);
        ModuleKey = moduleKey;
        PresetTerm = presetTerm;
    }
}
