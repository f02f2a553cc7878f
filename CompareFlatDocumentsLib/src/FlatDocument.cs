/*
 * Turns an XML document into a flat list of diffable tokens, and turns those tokens back into
 * line-oriented text. Tokenize keeps only the body and rewrites each table into cell-qualified
 * paragraph tags through the static Convert* chain. It then splits the result with a regex into
 * tag, word and space tokens. SeparateIdsAndStyles drops closing tags and style wrappers while
 * stamping table ids and styles onto the tokens that remain, and AssignIds carries those table ids
 * forward. Text and Lines are built from the current Tokens list on every read, so they reflect
 * any later edits to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CompareFlatDocuments.Lib
{
    public class FlatDocument
    {
        /// <summary>
        /// Alternatives in order: a tag with the newlines after it, a tag with following spaces or
        /// newlines, a word carrying its surrounding spaces, or a bare run of spaces; a word such
        /// as " foo " therefore stays one token, spaces included.
        /// </summary>
        private Regex _tokenRegex = new Regex("<(?:[^>]+?(?!/\\>))/?>\\n*|</?[^/>]+?/?>[ \\n]*| *[^ <]+ *| +");
        /// <summary>
        /// Group 1 is the inner body content; when no body element exists, Groups[1].Value is
        /// empty, so Tokenize produces no tokens.
        /// </summary>
        private Regex _contentRegex = new Regex("<body[^>]*>(.*?)</body>", RegexOptions.Singleline);
        /// <summary>
        /// Reads back the names built by ConvertCell and ConvertParagraphInTableCell:
        /// "Table1Row2Cell4Note" gives 1, 2, 4 and "Note"; group 4 is optional, so a bare cell name
        /// leaves it empty.
        /// </summary>
        private Regex _paragraphInTableRegex = new Regex("Table(\\d+)Row(\\d+)Cell(\\d+)([^\\d/][^/>]+)?");

        public List<Token> Tokens = new List<Token>();

        public void Tokenize(string text)
        {
            // Line endings are unified so the regexes and the later split on '\n' see one form;
            // xml:space attributes are removed here and FormatLine puts them back only where
            // spaces touch a tag.
            var normalizedText = text.Trim().Replace("\r\n", "\n").Replace(" xml:space=\"preserve\"", "");
            var bodyText = _contentRegex.Match(normalizedText).Groups[1].Value;
            // Each table, together with the whitespace around it, is replaced by its flattened
            // form; the outer Trim drops whitespace left at the ends.
            var flatText = _tableRegex.Replace(bodyText, table => ConvertTable(table)).Trim();

            var tokens = new List<Token>(_tokenRegex.Matches(flatText).Cast<Match>().Select(m => new Token(m.Value)));
            // The lazily filtered sequence is copied into a new list that replaces Tokens;
            // AssignIds must run afterwards because it reads the table ids set during filtering.
            Tokens = new List<Token>(SeparateIdsAndStyles(tokens));
            AssignIds(ref Tokens);
        }

        /// <summary>
        /// Group 1 is the table number and group 2 its content; the lazy body ends at the first
        /// &lt;/table&gt;.
        /// </summary>
        private static Regex _tableRegex = new Regex("\\s*<table n=\"(\\d+)\">(.*?)</table>\\s*", RegexOptions.Singleline);
        private static string ConvertTable(Match table)
        {
            var tableId = int.Parse(table.Groups[1].Value);
            // The whole table match is replaced by the converted rows, so the table tags
            // themselves disappear from the text.
            return _rowRegex.Replace(table.Groups[2].Value, row => ConvertRow(tableId, row));
        }

        private static Regex _rowRegex = new Regex("\\s*<row n=\"(\\d+)\">(.*?)</row>\\s*", RegexOptions.Singleline);
        private static Regex _cellRegex = new Regex("\\s*<cell n=\"(\\d+)\">(.*?)</cell>\\s*", RegexOptions.Singleline);
        /// <summary>
        /// A self-closing cell has only one capture group; ConvertCell tells the two cell kinds
        /// apart by that group count.
        /// </summary>
        private static Regex _emptyCellRegex = new Regex("\\s*<cell n=\"(\\d+)\" */>\\s*", RegexOptions.Singleline);
        /// <summary>
        /// An uppercase first letter marks a paragraph and a lowercase one a span; the closing tag
        /// must repeat group 1 exactly, attributes included.
        /// </summary>
        private static Regex _paragraphRegex = new Regex("\\s*<([A-Z][^>]*)>(.*?)</\\1>\\s*", RegexOptions.Singleline);
        private static Regex _spanRegex = new Regex("\\s*<([a-z][^>]*)>(.*?)</\\1>\\s*", RegexOptions.Singleline);
        private static Regex _emptyParagraphRegex = new Regex("\\s*<([A-Z][^ /]*) */>\\s*", RegexOptions.Singleline);

        private static string ConvertRow(int tableId, Match row)
        {
            var rowId = int.Parse(row.Groups[1].Value);
            // Pozor na pořadí obou operací!!
            var emptyCellsConverted = _emptyCellRegex.Replace(row.Groups[2].Value, cell => ConvertCell(tableId, rowId, cell));
            var cellsConverted = _cellRegex.Replace(emptyCellsConverted, cell => ConvertCell(tableId, rowId, cell));
            return cellsConverted;
        }

        private static string ConvertCell(int tableId, int rowId, Match cell)
        {
            var cellId = int.Parse(cell.Groups[1].Value);
            // Groups.Count is 2 only for a match from _emptyCellRegex, which has one group; in
            // table 1, row 2, <cell n="4" /> becomes <Table1Row2Cell4 />.
            if (cell.Groups.Count == 2)
            {
                return $"<Table{tableId}Row{rowId}Cell{cellId} />";
            }
            // Pozor na pořadí obou operací!!
            var emptyParagraphsConverted = _emptyParagraphRegex.Replace(cell.Groups[2].Value, paragraph => ConvertParagraphInTableCell(tableId, rowId, cellId, paragraph));
            var paragraphsConverted = _paragraphRegex.Replace(emptyParagraphsConverted, paragraph => ConvertParagraphInTableCell(tableId, rowId, cellId, paragraph));
            return paragraphsConverted;
        }

        private static string ConvertParagraphInTableCell(int tableId, int rowId, int cellId, Match paragraph)
        {
            var paragraphName = paragraph.Groups[1].Value;
            // Same group-count test for _emptyParagraphRegex: an empty <Note /> in cell 4 of row 2
            // of table 1 becomes <Table1Row2Cell4Note />.
            if (paragraph.Groups.Count == 2)
            {
                return $"<Table{tableId}Row{rowId}Cell{cellId}{paragraphName} />";
            }

            var startTag = $"<Table{tableId}Row{rowId}Cell{cellId}{paragraphName}>";
            var contents = _spanRegex.Replace(paragraph.Groups[2].Value, span => ConvertSpanInTableCell(tableId, rowId, cellId, paragraphName, span));

            // Only the renamed start tag and the converted content are returned; the paragraph's
            // closing tag is not emitted.
            return startTag + contents;
        }

        private static string ConvertSpanInTableCell(int tableId, int rowId, int cellId, string paragraphName, Match span)
        {
            var spanName = span.Groups[1].Value;
            // The ids and paragraph name are not used here; the leading newline puts each span on
            // its own line in Lines.
            return $"\n<{spanName}>{span.Groups[2].Value}</{spanName}>";
        }

        // Tokenům v tabulkách přiřadí ID tabulky, řádku a buňky, textovým tokenům styl;
        // uzavírací tagy se vynechávají.
        private IEnumerable<Token> SeparateIdsAndStyles(IEnumerable<Token> tokens)
        {
            Token currentStyle = null;
            string currentParagraph = null;

            foreach (var token in tokens)
            {
                // Text tokens have an empty TagName, so only tags renamed by the table conversion
                // can match.
                var match = _paragraphInTableRegex.Match(token.TagName);
                if (match.Success)
                {
                    token.TableId = int.Parse(match.Groups[1].Value);
                    token.RowId = int.Parse(match.Groups[2].Value);
                    token.CellId = int.Parse(match.Groups[3].Value);
                    var paragraphName = match.Groups[4].Value;
                    currentStyle = null;
                    if (token.IsEmpty)
                    {
                        // Setting Text reparses the token as an in-table paragraph tag while
                        // keeping the ids just set; an empty cell without a paragraph name gets
                        // "_" so the rewritten tag still has a name.
                        token.Text = $"<Table:{(paragraphName == "" ? "_" : paragraphName)}/>";
                    }
                    else
                    {
                        token.Text = $"<Table:{paragraphName}>";
                    }
                }
                else
                {
                    if (token.IsTag)
                    {
                        var isPoznamkaPodCarouWithStyle = token.TagName == "poznamka_pod_carou";
                        if (isPoznamkaPodCarouWithStyle)
                        {
                            // Pokud je před poznámkou pod čarou nějaký odstavec, pak je to poznámka s atributem styl
                            if (currentParagraph != null && token.IsOpening)
                            {
                                // Poznámka s atributem styl. Pro tisk bude zapotřebí upravit.
                                token.IsAmbiguousPlainTag = true;
                            }
                            else
                            {
                                // Re-analysing with a capital initial turns it into a paragraph,
                                // so a closing footnote tag then also clears currentParagraph
                                // below.
                                token.TagName = "Poznamka_pod_carou";
                                token.AnalyzeTag();
                            }
                        }
                    }
                    if (token.IsTag && !token.IsOpening)
                    {
                        // uzavírací element, konec stylu
                        currentStyle = null;
                        if (token.IsParagraph)
                            currentParagraph = null;

                        // uzavírací tagy se v diffu neukazují
                        continue;
                    }
                    else if (token.IsPlainTag)
                    {
                        // otevíraci element, styl
                        if (token.IsEmpty)
                        {
                            // prázdný element - styl podle názvu elementu
                            token.Style = token.TagName;
                            // An empty element is kept, with its own name as its style, but it
                            // styles no following text.
                            currentStyle = null;
                        }
                        else if (token.TagName == "footnote_text")
                        {
                            // Potlačíme zde; zlomení poznámky je prezentováno elementem <footnote_text>
                            continue;
                        }
                        else
                        {
                            // The opening tag itself is dropped; its name and attributes become
                            // the Style of later text tokens until a closing tag, a paragraph or a
                            // table-cell tag resets currentStyle.
                            currentStyle = token;
                            continue;
                        }
                    }
                    else if (token.IsParagraph)
                    {
                        currentStyle = null;
                        currentParagraph = token.TagName;
                    }
                    else
                    {
                        // text
                        if (currentStyle == null)
                        {
                            // token neni v odstavci s definovanym stylem
                            continue;
                        }

                        // text, ktery je v odstavci definovanym jmennym stylem
                        token.Style = currentStyle.TagName + currentStyle.Attributes;
                        // The Style set above joins name and attributes, for example <b class="x">
                        // gives b class="x"; the ambiguity flag is copied along with it.
                        token.IsAmbiguousPlainTag = currentStyle.IsAmbiguousPlainTag;
                    }
                }

                yield return token;
            }
        }

        /// <summary>
        /// Tokens after a table-cell paragraph tag inherit its table, row and cell ids until the
        /// next paragraph outside a table; a table numbered 0 leaves TableId 0 and so counts as
        /// outside any table.
        /// </summary>
        private void AssignIds(ref List<Token> tokens)
        {
            Token currentTableToken = null;
            foreach (var token in tokens)
            {
                if (token.TableId != 0)
                {
                    currentTableToken = token;
                }
                else if (token.IsParagraph)
                {
                    currentTableToken = null;
                }
                else if (currentTableToken != null)
                {
                    token.TableId = currentTableToken.TableId;
                    token.RowId = currentTableToken.RowId;
                    token.CellId = currentTableToken.CellId;
                }
            }
        }

        public string Text
        {
            // Each line is passed through FormatLine and the results are joined with newlines.
            get { return string.Join("\n", Lines.Select(line => FormatLine(line))); }
        }

        public string[] Lines
        {
            // Tag tokens whose Text starts with a newline open a new line, so words join onto the
            // line of the tag before them.
            get { return string.Join("", Tokens.Select(token => token.Text)).Split('\n'); }
        }

        private static string FormatLine(string line)
        {
            if (line == "") return "";

            // Odstranění příznaku nejednoznačné značky
            line = line.Replace(Token.AmbiguousPlainTagAttribute, "");


            // Pokud je zde mezera před nebo za > v nějakém ne-paragraph elementu
            // přidat xml:space="preserve"
            var tok = new Token(line);
            // A line that is not a tag also counts as opening, because its empty Opening group is
            // not "/", so plain text lines are checked too.
            if (tok.IsOpening && !tok.IsParagraph)
            {
                var text = line.Trim();
                // Example: "<b>Hello </b>" contains " <", so it becomes <b
                // xml:space="preserve">Hello </b>.
                var space = (text.Contains("> ") || text.Contains(" <"));
                if (space)
                {
                    return ReplaceFirstOccurrence(line, ">", " xml:space=\"preserve\">");
                }
            }

            return line;
        }

        private static string ReplaceFirstOccurrence(string str, string needle, string replacement)
        {
            // The needle must be present; an index of -1 would make Remove throw.
            var index = str.IndexOf(needle, StringComparison.Ordinal);
            return str.Remove(index, needle.Length).Insert(index, replacement);
        }
    }
}
