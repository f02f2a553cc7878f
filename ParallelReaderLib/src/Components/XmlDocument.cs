/*
 * Reads a .docx archive directly as a zip and writes the flat XML into the document's own folder.
 * Convert first maps style ids to display names and finds the default paragraph style. It then
 * walks the body's top-level paragraphs and tables. Paragraph, Table and ElementName depend on
 * that map, so they only work inside Convert. Lines are built as strings, with each text escaped
 * through XText.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ParallelReader.Lib.Components
{
    /// <summary>
    /// Turns one Document's .docx into the flat XML that FlatDocument reads: a paragraph element
    /// named after its paragraph style, holding one span per run of one character style, and
    /// tables as table, row and cell elements numbered from 1.
    /// </summary>
    public class XmlDocument : ComponentBase
    {
        private static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly Regex _nonLettersRegex = new Regex("[^A-Za-z]+");

        public Document DocxSource;
        public FileInfo Result;
        string _inputs = "dummy";
        string _outputs = "dummy";
        Dictionary<string, string> _styleNames;
        string _defaultParagraphStyle;

        public XmlDocument(Document docxSource)
        {
            DocxSource = docxSource;
            Result = new FileInfo(Path.Combine(DocxSource.PerSourceDir.FullName, DocxSource.Workspace.SourceDirectory.Name + ".xml"));
        }

        /// <summary>
        /// Converts once per run, as the master's XML is shared by every comparison.
        /// </summary>
        public async Task CreateAsync(CancellationToken cancellationToken)
        {
            // A second call after a successful conversion returns at once without reading the
            // .docx again.
            if (Status == ComponentStatus.Initialized)
            {
                return;
            }
            // The token only keeps the conversion from starting; once Convert runs, it goes on to
            // the end.
            await Task.Run(() => Convert(), cancellationToken);
            Status = ComponentStatus.Initialized;
        }

        private void Convert()
        {
            XDocument document;
            XDocument styles;
            using (var archive = ZipFile.OpenRead(DocxSource.FileInfo.FullName))
            {
                // Both parts must be present in the archive; other parts such as headers or
                // footnotes are not read.
                using (var stream = archive.GetEntry("word/document.xml").Open())
                {
                    document = XDocument.Load(stream);
                }
                using (var stream = archive.GetEntry("word/styles.xml").Open())
                {
                    styles = XDocument.Load(stream);
                }
            }
            _styleNames = new Dictionary<string, string>();
            foreach (var style in styles.Root.Elements(w + "style"))
            {
                var id = (string)style.Attribute(w + "styleId");
                // A style without a name element keeps its id as its name.
                _styleNames[id] = (string)style.Element(w + "name")?.Attribute(w + "val") ?? id;
                if ((string)style.Attribute(w + "type") == "paragraph" && (string)style.Attribute(w + "default") == "1")
                {
                    _defaultParagraphStyle = id;
                }
            }

            var lines = new List<string> { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<body>" };
            int tableNumber = 0;
            // Only direct children of the body are read; anything besides p and tbl, such as
            // section properties, gives no output.
            foreach (var element in document.Root.Element(w + "body").Elements())
            {
                if (element.Name == w + "p")
                {
                    lines.AddRange(Paragraph(element));
                }
                else if (element.Name == w + "tbl")
                {
                    // The pre-increment numbers tables from 1 in document order.
                    lines.AddRange(Table(element, ++tableNumber));
                }
            }
            lines.Add("</body>");
            DocxSource.PerSourceDir.Create();
            File.WriteAllText(Result.FullName, string.Join("\n", lines) + "\n");
        }

        /// <summary>
        /// A paragraph with no text gives no lines; neighbouring runs of one style join into one
        /// span.
        /// </summary>
        private List<string> Paragraph(XElement paragraph)
        {
            var spans = new List<(string, string)>();
            // Descendants rather than Elements, so runs inside wrappers such as hyperlinks are
            // taken too.
            foreach (var run in paragraph.Descendants(w + "r"))
            {
                // w:t gives its text, w:tab and w:br one space each, and any other child such as
                // w:rPr nothing; e.g. " a &amp; b", a tab and "c" give " a & b c".
                var text = string.Concat(run.Elements().Select(e => e.Name == w + "t" ? e.Value : (e.Name == w + "tab" || e.Name == w + "br" ? " " : "")));
                if (text == "")
                {
                    continue;
                }
                var styleId = (string)run.Element(w + "rPr")?.Element(w + "rStyle")?.Attribute(w + "val");
                // Runs without a character style are named text; styled runs get their cleaned
                // name in lower case, e.g. Verse becomes bible_cislo_verse.
                var name = styleId == null ? "text" : ElementName(styleId).ToLowerInvariant();
                // Only the last span is compared, so just neighbours join: unstyled "Kapitola "
                // and "první" make one span "Kapitola první".
                if (spans.Count > 0 && spans[spans.Count - 1].Item1 == name)
                {
                    spans[spans.Count - 1] = (name, spans[spans.Count - 1].Item2 + text);
                }
                else
                {
                    spans.Add((name, text));
                }
            }
            var lines = new List<string>();
            if (spans.Count == 0)
            {
                return lines;
            }
            // Without a paragraph style, the default one from styles.xml is used, and the first
            // letter is raised; e.g. Nadpis 1 gives Nadpis and Normální gives Normalni.
            var paragraphName = ElementName((string)paragraph.Element(w + "pPr")?.Element(w + "pStyle")?.Attribute(w + "val") ?? _defaultParagraphStyle);
            paragraphName = char.ToUpperInvariant(paragraphName[0]) + paragraphName.Substring(1);
            lines.Add($" <{paragraphName}>");
            foreach (var (name, text) in spans)
            {
                // Outer spaces are kept through the XSLT's strip-space.
                var preserveSpaces = text.StartsWith(" ") || text.EndsWith(" ") ? " xml:space=\"preserve\"" : "";
                // XText escapes the text, so & is written as &amp;.
                lines.Add($"  <{name}{preserveSpaces}>{new XText(text)}</{name}>");
            }
            lines.Add($" </{paragraphName}>");
            return lines;
        }

        /// <summary>
        /// Lines are produced lazily as AddRange enumerates them inside Convert. Rows restart at 1
        /// in each table, and cells restart at 1 in each row.
        /// </summary>
        private IEnumerable<string> Table(XElement table, int tableNumber)
        {
            yield return $" <table n=\"{tableNumber}\">";
            int rowNumber = 0;
            foreach (var row in table.Elements(w + "tr"))
            {
                yield return $"  <row n=\"{++rowNumber}\">";
                int cellNumber = 0;
                foreach (var cell in row.Elements(w + "tc"))
                {
                    cellNumber++;
                    // Only the cell's direct paragraphs are read, and they keep the one-space
                    // indent of body paragraphs.
                    var paragraphs = cell.Elements(w + "p").SelectMany(Paragraph).ToList();
                    // A cell whose paragraphs hold no text still gets a self-closing line, so
                    // every cell of a row appears in the output.
                    if (paragraphs.Count == 0)
                    {
                        yield return $"   <cell n=\"{cellNumber}\" />";
                        continue;
                    }
                    yield return $"   <cell n=\"{cellNumber}\">";
                    foreach (var line in paragraphs)
                    {
                        yield return line;
                    }
                    yield return "   </cell>";
                }
                yield return "  </row>";
            }
            yield return " </table>";
        }

        /// <summary>
        /// The style's name without diacritics, each run of other characters than ASCII letters
        /// turned into "_", e.g. "Bible - číslo verše" gives "Bible_cislo_verse".
        /// </summary>
        private string ElementName(string styleId)
        {
            var styleName = _styleNames.TryGetValue(styleId, out var name) ? name : styleId;
            var letters = styleName.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return _nonLettersRegex.Replace(string.Concat(letters), "_").Trim('_');
        }
    }
}
