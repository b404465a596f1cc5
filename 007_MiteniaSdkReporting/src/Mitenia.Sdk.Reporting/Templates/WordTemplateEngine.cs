using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Moteur de fusion de modèles Word : le document DOCX reste le modèle fourni, seuls les
/// marqueurs <c>{{chemin.de.variable}}</c> sont remplacés par les données du compte rendu.
/// </summary>
/// <remarks>
/// Marqueurs pris en charge :
/// <list type="bullet">
///   <item><c>{{chemin}}</c> — remplace un marqueur par une valeur ; le format optionnel suit deux-points (<c>{{prix:N2}}</c>,
///   <c>{{date:dd/MM/yyyy}}</c>) ; les booléens admettent <c>{{actif:Oui;Non}}</c>.</item>
///   <item>Une ligne de tableau dont un marqueur désigne un élément d'une collection (<c>{{lignes.libelle}}</c>) est
///   répétée pour chaque élément de cette collection.</item>
///   <item><c>{{?chemin}}</c> — conserve le paragraphe dès que la variable est renseignée (non vide, non nulle, non faux).</item>
///   <item><c>{{!chemin}}</c> — conserve le paragraphe dès que la variable est absente (vide, nulle ou faux).</item>
///   <item>Un marqueur conditionnel peut suivre l'option <c>ligne</c> (<c>{{?chemin:ligne}}</c>) : lorsque la condition ne se
///   vérifie pas, la ligne entière est retirée du tableau au lieu du seul paragraphe.</item>
///   <item><c>{{@chemin}}</c> — insère l'image désignée par la variable ; le format optionnel est transmis comme taille
///   (<c>{{@saveTicket:4}}</c>).</item>
/// </list>
/// Un marqueur peut être réparti sur plusieurs segments de texte d'un même paragraphe.
/// </remarks>
public sealed class WordTemplateEngine
{
    /// <summary>Culture utilisée pour formater les nombres et les dates.</summary>
    public CultureInfo Culture { get; init; } = CultureInfo.CurrentCulture;

    /// <summary>Libellé affiché pour les valeurs booléennes en l'absence de format explicite.</summary>
    public string TrueText { get; init; } = "Oui";

    /// <summary>Libellé affiché pour les valeurs booléennes à faux en l'absence de format explicite.</summary>
    public string FalseText { get; init; } = "Non";

    /// <summary>
    /// The format runs up to the closing braces and cannot contain braces; "{{ ?client.nom : ligne
    /// }}" gives kind "?", path "client.nom" and format "ligne".
    /// </summary>
    internal static readonly Regex Placeholder = new(
        @"\{\{\s*(?<kind>[?!@]?)\s*(?<path>[\p{L}\p{N}_.]+)\s*(?::(?<format>[^{}]*?))?\s*\}\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared case-insensitively after trimming.
    /// </summary>
    private const string RowOption = "ligne";

    /// <summary>Produit le document fusionné à partir du fichier modèle et des données.</summary>
    public byte[] Render(string templatePath, object data) => Render(File.ReadAllBytes(templatePath), data);

    /// <summary>Produit le document fusionné à partir du contenu du modèle et des données du compte rendu.</summary>
    public byte[] Render(byte[] template, object data)
    {
        // The template is copied into an expandable stream, because the package grows while it is
        // edited and a MemoryStream built on a byte array cannot grow.
        using var buffer = new MemoryStream();
        buffer.Write(template);

        using (var document = WordprocessingDocument.Open(buffer, isEditable: true))
        {
            // Un modèle .dotx est accepté comme un modèle .docx : le résultat est toujours un document Word classique.
            if (document.DocumentType == WordprocessingDocumentType.Template)
            {
                document.ChangeDocumentType(WordprocessingDocumentType.Document);
            }

            var main = document.MainDocumentPart
                ?? throw new InvalidDataException("Le modèle n'est pas un document Word valide.");

            var renderer = new Renderer(this);
            // The same renderer and scope serve the body, headers and footers, so image ids stay
            // unique across all parts.
            var scope = new TemplateScope(data);

            if (main.Document?.Body is { } body)
            {
                renderer.Process(body, main, scope);
            }

            foreach (var header in main.HeaderParts)
            {
                if (header.Header is { } headerRoot)
                {
                    renderer.Process(headerRoot, header, scope);
                }
            }

            foreach (var footer in main.FooterParts)
            {
                if (footer.Footer is { } footerRoot)
                {
                    renderer.Process(footerRoot, footer, scope);
                }
            }
        }

        // The buffer is read only after the document is disposed, since disposing writes the
        // changes into the stream.
        return buffer.ToArray();
    }

    /// <summary>
    /// Liste les chemins de propriétés que le modèle attend, dans l'ordre d'apparition et sans doublon.
    /// Utile pour vérifier qu'un modèle produit est compatible avec les données qu'il recevra.
    /// </summary>
    public static IReadOnlyList<string> GetPlaceholders(byte[] template)
    {
        using var buffer = new MemoryStream(template);
        using var document = WordprocessingDocument.Open(buffer, isEditable: false);
        if (document.MainDocumentPart is not { } main)
        {
            return [];
        }

        // Missing body, header or footer roots are filtered out by OfType below.
        var roots = new List<OpenXmlElement?> { main.Document?.Body };
        roots.AddRange(main.HeaderParts.Select(h => h.Header));
        roots.AddRange(main.FooterParts.Select(f => f.Footer));

        var found = new List<string>();
        found.AddRange(roots
            .OfType<OpenXmlElement>()
            .SelectMany(r => r.Descendants<Paragraph>())
            .SelectMany(p => Placeholder.Matches(p.InnerText))
            .Select(m => m.Groups["path"].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase));

        return found;
    }

    /// <summary>Parcours des conteneurs du document (corps, en-têtes, pieds de page).</summary>
    private sealed class Renderer(WordTemplateEngine engine)
    {
        /// <summary>
        /// Incremented before use, so the first image gets 10001.
        /// </summary>
        private uint _imageId = 10000;

        public void Process(OpenXmlElement container, OpenXmlPart part, TemplateScope scope)
        {
            // The children are copied to a list first because rows and paragraphs are inserted or
            // removed during the loop.
            foreach (var child in container.ChildElements.ToList())
            {
                switch (child)
                {
                    // Collection rows are handled before conditions; their conditions are then
                    // judged once per copy, against the item's scope.
                    case TableRow row when FindCollection(row, scope) is { } collection:
                        Repeat(row, collection.Path, collection.Items, part, scope);
                        break;
                    case TableRow row:
                        if (KeepByCondition(row, scope))
                        {
                            Process(row, part, scope);
                        }
                        else
                        {
                            row.Remove();
                        }
                        break;
                    case Paragraph paragraph:
                        if (KeepByCondition(paragraph, scope))
                        {
                            Replace(paragraph, part, scope);
                        }
                        else
                        {
                            RemoveParagraph(paragraph);
                        }
                        break;
                    default:
                        Process(child, part, scope);
                        break;
                }
            }
        }

        /// <summary>Duplique la ligne de tableau pour chacun des éléments de la collection désignée par <paramref name="path"/>.</summary>
        private void Repeat(TableRow row, string path, IReadOnlyList<object?> items, OpenXmlPart part, TemplateScope scope)
        {
            foreach (var item in items)
            {
                // Each copy goes before the template row, which keeps item order; an empty
                // collection leaves no row at all.
                var copy = (TableRow)row.CloneNode(deep: true);
                row.InsertBeforeSelf(copy);

                var iteration = scope.With(path, item);
                if (KeepByCondition(copy, iteration))
                {
                    Process(copy, part, iteration);
                }
                else
                {
                    copy.Remove();
                }
            }

            row.Remove(); // la ligne modèle n'a vocation à apparaître que dupliquée.
        }

        /// <summary>
        /// Cherche, dans les marqueurs de la ligne, un chemin parent pointant vers une collection — le plus court
        /// d'abord (<c>{{commandes.lignes}}</c> désigne la collection <c>commandes</c>).
        /// </summary>
        private static (string Path, IReadOnlyList<object?> Items)? FindCollection(TableRow row, TemplateScope scope)
        {
            var text = row.InnerText;
            if (!text.Contains("{{"))
            {
                return null;
            }

            foreach (Match match in Placeholder.Matches(text))
            {
                var path = match.Groups["path"].Value;
                // Tries each dotted prefix from the shortest: "commandes.lignes.libelle" tests
                // "commandes", then "commandes.lignes"; the first collection found in the row
                // wins.
                for (var dot = path.IndexOf('.'); dot > 0; dot = path.IndexOf('.', dot + 1))
                {
                    var parent = path[..dot];
                    if (scope.Resolve(parent) is System.Collections.IEnumerable enumerable && TemplateScope.IsCollection(enumerable))
                    {
                        // The items are put into a list so the source is enumerated only once.
                        return (parent, enumerable.Cast<object?>().ToList());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Conserve ou non l'élément selon ses marqueurs conditionnels (<c>{{?chemin}}</c> / <c>{{!chemin}}</c>).
        /// Un marqueur donné au format <c>ligne</c> ne décide qu'à la hauteur d'une ligne de tableau (ou d'un paragraphe
        /// hors tableau) ; sans cette option, il décide à la hauteur du paragraphe, même dans une cellule.
        /// </summary>
        private static bool KeepByCondition(OpenXmlElement element, TemplateScope scope)
        {
            // Le paragraphe qui définit la section porte la mise en page du document entier : jamais de condition dessus.
            if (element is Paragraph && element.Descendants<SectionProperties>().Any())
            {
                return true;
            }

            var text = element.InnerText;
            if (!text.Contains("{{"))
            {
                return true;
            }

            // inRow is true for a row and for any element outside a table, so a "ligne" marker in
            // a body paragraph removes just that paragraph.
            var inRow = element is TableRow || !element.Ancestors<TableRow>().Any();
            var inParagraph = element is Paragraph;

            foreach (Match match in Placeholder.Matches(text))
            {
                if (match.Groups["kind"].Value is not ("?" or "!"))
                {
                    continue;
                }

                var rowOption = match.Groups["format"].Value.Trim().Equals(RowOption, StringComparison.OrdinalIgnoreCase);
                var applies = rowOption ? inRow : inParagraph;
                var truthy = TemplateScope.IsTruthy(scope.Resolve(match.Groups["path"].Value));

                // Every conditional marker must hold: "?" fails on a falsy value and "!" fails on
                // a truthy one, and the first failure drops the element.
                if (applies && truthy != (match.Groups["kind"].Value == "?"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Retire le paragraphe ; une cellule restée sans paragraphe ni tableau reçoit un paragraphe vide,
        /// obligatoire dans une cellule.
        /// </summary>
        private static void RemoveParagraph(Paragraph paragraph)
        {
            var parent = paragraph.Parent;
            // The parent is read before Remove, which detaches the paragraph.
            paragraph.Remove();

            if (parent is TableCell cell
                && !cell.Elements<Paragraph>().Any()
                && !cell.Elements<Table>().Any())
            {
                cell.AppendChild(new Paragraph());
            }
        }

        private void Replace(Paragraph paragraph, OpenXmlPart part, TemplateScope scope)
        {
            // Nested paragraphs are done first; the Text filter below then skips their Texts so
            // they are not replaced twice.
            foreach (var nested in paragraph.Descendants<Paragraph>().ToList())
            {
                Replace(nested, part, scope);
            }

            // Normalisation : un marqueur peut enjamber plusieurs Text d'un même paragraphe (mise en forme,
            // correction orthographique...). On travaille sur la concaténation, puis on reporte les
            // remplacements sur les Text d'origine grâce à leurs positions.
            var texts = paragraph.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().FirstOrDefault() == paragraph).ToList();
            if (texts.Count == 0)
            {
                return;
            }

            var full = string.Concat(texts.Select(t => t.Text));
            if (!full.Contains("{{"))
            {
                return;
            }

            // Offsets of each Text inside the concatenated string; for the Texts "ab", "{{x", "}}"
            // this gives starts 0, 2, 5 and lengths 2, 3, 2.
            var starts = new int[texts.Count];
            var lengths = new int[texts.Count];
            for (var i = 0; i < texts.Count; i++)
            {
                (starts[i], lengths[i]) = (i == 0 ? 0 : starts[i - 1] + lengths[i - 1], texts[i].Text.Length);
            }

            var matches = Placeholder.Matches(full);
            // Matches are applied from the last to the first so that replacing one marker never
            // shifts the positions of the markers still to be handled.
            for (var m = matches.Count - 1; m >= 0; m--) // de droite à gauche : les positions restent valides.
            {
                var match = matches[m];
                var kind = match.Groups["kind"].Value;
                var format = match.Groups["format"].Success ? match.Groups["format"].Value.Trim() : null;
                // Conditional markers are never resolved here, because KeepByCondition has already
                // decided; like image markers, they leave empty text behind.
                object? value = kind is "?" or "!" ? null : scope.Resolve(match.Groups["path"].Value);
                var replacement = kind is "" ? Format(value, format) : string.Empty;

                var first = Locate(match.Index);
                var last = Locate(match.Index + match.Length - 1);
                var text = texts[first];
                var offset = match.Index - starts[first];
                var end = match.Index + match.Length - starts[last];

                if (first == last)
                {
                    text.Text = text.Text[..offset] + replacement + text.Text[end..];
                }
                else
                {
                    // A marker spread over several Texts keeps the run formatting of its first
                    // Text: the last Text loses its marker part, the ones between are emptied, and
                    // the first gets the replacement.
                    texts[last].Text = texts[last].Text[end..];
                    for (var between = first + 1; between < last; between++)
                    {
                        texts[between].Text = string.Empty;
                    }
                    text.Text = text.Text[..offset] + replacement;
                }

                // Preserve keeps leading and trailing spaces of the replaced text.
                text.Space = SpaceProcessingModeValues.Preserve;

                if (kind == "@")
                {
                    // offset is where the marker began in the first Text; since the marker's text
                    // is now gone, the image lands exactly there.
                    InsertImage(text, offset, part, value, format);
                }
            }

            // Les retours à la ligne du texte chargé deviennent des sauts de ligne Word.
            foreach (var text in texts.Where(t => t.Text.Contains('\n')))
            {
                SplitLines(text);
            }

            int Locate(int position)
            {
                for (var i = 0; i < texts.Count; i++)
                {
                    if (position >= starts[i] && position < starts[i] + lengths[i])
                    {
                        return i;
                    }
                }

                return texts.Count - 1;
            }
        }

        /// <summary>
        /// Insère, dans le <see cref="Text"/>, l'image produite par <see cref="TemplateImage"/> : le texte est coupé à la
        /// position du marqueur, l'image est placée à cet endroit, la suite du texte est ajoutée derrière elle.
        /// </summary>
        private void InsertImage(Text text, int position, OpenXmlPart part, object? value, string? size)
        {
            if (TemplateImage.Load(value) is not { } image)
            {
                return;
            }

            if (TemplateImage.Create(part, image, size, ++_imageId) is not { } drawing)
            {
                return;
            }

            var rest = text.Text[position..];
            text.Text = text.Text[..position];
            // The drawing goes right after the shortened Text, and any text that followed the
            // marker comes after the drawing.
            text.InsertAfterSelf(drawing);
            if (rest.Length > 0)
            {
                drawing.InsertAfterSelf(new Text(rest) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        private static void SplitLines(Text text)
        {
            // CRLF is normalised first so that no carriage return stays at the end of a line;
            // "a\nb" becomes Text "a", Break, Text "b".
            var lines = text.Text.Replace("\r\n", "\n").Split('\n');
            text.Text = lines[0];

            OpenXmlElement anchor = text;
            foreach (var line in lines.Skip(1))
            {
                var br = anchor.InsertAfterSelf(new Break());
                anchor = br.InsertAfterSelf(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        /// <summary>
        /// Strings come before the collection case because a string is also enumerable; collection
        /// items use the same format and are joined with ", ".
        /// </summary>
        private string Format(object? value, string? format) => value switch
        {
            null => string.Empty,
            string text => text,
            bool flag => ApplyBooleanFormat(flag, format),
            IFormattable formattable when !string.IsNullOrEmpty(format) => formattable.ToString(format, engine.Culture),
            IFormattable formattable => formattable.ToString(null, engine.Culture),
            System.Collections.IEnumerable enumerable when TemplateScope.IsCollection(enumerable) => string.Join(", ", enumerable.Cast<object?>().Select(i => Format(i, format))),
            _ => value.ToString() ?? string.Empty
        };

        private string ApplyBooleanFormat(bool value, string? format)
        {
            var parts = format?.Split(';');
            // The format must split into exactly two parts; "Oui", an empty format or three parts
            // fall back to TrueText and FalseText.
            return parts is { Length: 2 } ? value ? parts[0] : parts[1] : value ? engine.TrueText : engine.FalseText;
        }
    }
}
