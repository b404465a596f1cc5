// Part of the stand-in for Codeuctivity.OpenXmlPowerTools' WmlToHtmlConverter (package not served): Word formatting
// (document defaults, then styles along their basedOn chain, then direct formatting) turned into inline CSS.
using System.Globalization;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Codeuctivity.OpenXmlPowerTools.OpenXMLWordprocessingMLToHtmlConverter;

internal sealed class WordFormats(Styles? styles)
{
    private readonly Dictionary<string, Style> _styles = (styles?.Elements<Style>() ?? [])
        .Where(s => s.StyleId?.Value is not null)
        .GroupBy(s => s.StyleId!.Value!)
        .ToDictionary(g => g.Key, g => g.First());

    /// <summary>Id of the default style of a type (<c>paragraph</c>, <c>table</c>), if the document has one.</summary>
    public string? DefaultStyle(string type) =>
        _styles.Values.FirstOrDefault(s => s.Type?.InnerText == type && s.Default?.Value == true)?.StyleId?.Value;

    public Dictionary<string, string> Paragraph(ParagraphProperties? direct, string? style)
    {
        OpenXmlElement?[] layers = [styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle,
            .. Chain(style).Select(s => s.StyleParagraphProperties), direct];
        var css = new Dictionary<string, string>();
        foreach (var layer in layers.OfType<OpenXmlElement>())
        {
            if (layer.GetFirstChild<Justification>()?.Val?.InnerText is { } align)
                css["text-align"] = align switch { "right" or "end" => "right", "center" => "center", "both" or "distribute" => "justify", _ => "left" };
            if (layer.GetFirstChild<SpacingBetweenLines>() is { } spacing)
            {
                if (Number(spacing.Before?.Value) is { } before) css["margin-top"] = Pt(before / 20);
                if (Number(spacing.After?.Value) is { } after) css["margin-bottom"] = Pt(after / 20);
                if (Number(spacing.Line?.Value) is { } line)
                    css["line-height"] = spacing.LineRule?.InnerText is "exact" or "atLeast"
                        ? Pt(line / 20)
                        : (line / 240 * 1.15).ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (layer.GetFirstChild<Indentation>() is { } indentation)
            {
                if (Number(indentation.Left?.Value ?? indentation.Start?.Value) is { } left) css["margin-left"] = Pt(left / 20);
                if (Number(indentation.Right?.Value ?? indentation.End?.Value) is { } right) css["margin-right"] = Pt(right / 20);
                if (Number(indentation.FirstLine?.Value) is { } first) css["text-indent"] = Pt(first / 20);
                if (Number(indentation.Hanging?.Value) is { } hanging) css["text-indent"] = Pt(-hanging / 20);
            }
            if (Fill(layer.GetFirstChild<Shading>()) is { } fill) css["background-color"] = fill;
        }
        return css;
    }

    public Dictionary<string, string> Run(RunProperties? direct, string? paragraphStyle)
    {
        OpenXmlElement?[] layers = [styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle,
            .. Chain(paragraphStyle).Select(s => s.StyleRunProperties),
            .. Chain(direct?.RunStyle?.Val?.Value).Select(s => s.StyleRunProperties), direct];
        var css = new Dictionary<string, string>();
        foreach (var layer in layers.OfType<OpenXmlElement>())
        {
            if (layer.GetFirstChild<Bold>() is { } bold) css["font-weight"] = On(bold) ? "bold" : "normal";
            if (layer.GetFirstChild<Italic>() is { } italic) css["font-style"] = On(italic) ? "italic" : "normal";
            if (layer.GetFirstChild<Underline>()?.Val?.InnerText is { } underline) css["text-decoration"] = underline == "none" ? "none" : "underline";
            if (layer.GetFirstChild<Strike>() is { } strike && On(strike)) css["text-decoration"] = "line-through";
            if (layer.GetFirstChild<Caps>() is { } caps) css["text-transform"] = On(caps) ? "uppercase" : "none";
            if (layer.GetFirstChild<Vanish>() is { } vanish && On(vanish)) css["display"] = "none";
            if (Number(layer.GetFirstChild<FontSize>()?.Val?.Value) is { } size) css["font-size"] = Pt(size / 2);
            if (layer.GetFirstChild<Color>()?.Val?.Value is { } color && color != "auto") css["color"] = "#" + color;
            if (layer.GetFirstChild<RunFonts>()?.Ascii?.Value is { } font) css["font-family"] = $"'{font}'";
            if (layer.GetFirstChild<Highlight>()?.Val?.InnerText is { } highlight && highlight != "none") css["background-color"] = highlight.ToLowerInvariant();
            if (Fill(layer.GetFirstChild<Shading>()) is { } fill) css["background-color"] = fill;
            if (layer.GetFirstChild<VerticalTextAlignment>()?.Val?.InnerText is { } position)
                css["vertical-align"] = position switch { "superscript" => "super", "subscript" => "sub", _ => "baseline" };
        }
        return css;
    }

    /// <summary>Table-level settings of type <typeparamref name="T"/>: the table style's chain, then the table's own.</summary>
    public IReadOnlyList<OpenXmlElement?> TableLayers<T>(TableProperties? direct, string? style) where T : OpenXmlElement =>
        [.. Chain(style).Select(s => s.StyleTableProperties?.GetFirstChild<T>()), direct?.GetFirstChild<T>()];

    /// <summary>Styles from the root of the basedOn chain down to <paramref name="id"/>.</summary>
    private List<Style> Chain(string? id)
    {
        var chain = new List<Style>();
        while (id is not null && _styles.TryGetValue(id, out var style) && !chain.Contains(style))
        {
            chain.Insert(0, style);
            id = style.BasedOn?.Val?.Value;
        }
        return chain;
    }

    /// <summary>The last layer's child named one of <paramref name="names"/> (a border or margin side).</summary>
    public static OpenXmlElement? Side(IEnumerable<OpenXmlElement?> layers, params string[] names) =>
        layers.Select(l => l?.ChildElements.FirstOrDefault(c => names.Contains(c.LocalName))).LastOrDefault(c => c is not null);

    public static string Border(OpenXmlElement? side)
    {
        if (side is not BorderType border || border.Val?.InnerText is null or "nil" or "none")
            return "none";
        var style = border.Val.InnerText switch { "double" => "double", "dotted" => "dotted", "dashed" or "dashSmallGap" => "dashed", _ => "solid" };
        var color = border.Color?.Value is { } c && c != "auto" ? "#" + c : "#000";
        return $"{Pt(Math.Max((border.Size?.Value ?? 4) / 8.0, 0.5))} {style} {color}";
    }

    /// <summary>A width (<c>w</c>, <c>type</c>) as CSS: twips in points, fiftieths of a percent in percent.</summary>
    public static string? Width(OpenXmlElement? element) => (Attribute(element, "type"), Attribute(element, "w")) switch
    {
        ("dxa" or null, { } w) when Number(w) is { } twips => Pt(twips / 20),
        ("pct", { } w) => w.EndsWith('%') ? w : Number(w) is { } pct ? (pct / 50).ToString("0.##", CultureInfo.InvariantCulture) + "%" : null,
        _ => null,
    };

    public static double? Twips(OpenXmlElement? element) => Attribute(element, "type") is "nil" ? 0 : Number(Attribute(element, "w"));

    public static string Pt(double points) => points.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    public static XElement Styled(XElement element, IDictionary<string, string> css)
    {
        if (css.Count > 0) element.Add(new XAttribute("style", string.Join(";", css.Select(p => $"{p.Key}:{p.Value}"))));
        return element;
    }

    private static bool On(OnOffType toggle) => toggle.Val?.Value ?? true;

    private static string? Fill(Shading? shading) =>
        shading?.Fill?.Value is { } fill && fill != "auto" ? "#" + fill : null;

    private static string? Attribute(OpenXmlElement? element, string name) =>
        element?.GetAttributes().FirstOrDefault(a => a.LocalName == name).Value;

    private static double? Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}
