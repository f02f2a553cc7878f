using NetDiff;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CompareFlatDocuments.Lib
{
    public enum DiffType
    {
        Equal,
        Inserted,
        Deleted,
        Modified,
        None
    }

    public class Token
    {
        public DiffType Type;

        private string _text;

        /// <summary>
        /// Attributes is greedy up to the last "&gt;", and the lookbehind leaves a final "/" to
        /// SelfClosing. `&lt;Table:P x="1" /&gt;` gives InTable, name "P", attributes ` x="1"`
        /// after TrimEnd, and self-closing.
        /// </summary>
        private static Regex _tagRegex = new Regex("<(?<Opening>/?)(?<InTable>Table:)?(?<TagName>[^ />]+)(?<Attributes>.*(?<!/))(?<SelfClosing>/?)>");
        private static HashSet<string> NotText = new HashSet<string>() { "{", "}" };

        public bool IsText = false;             // Token reprezentuje text a ne značku

        public bool IsTerminated = false;       // Token obsahuje mezeru

        public bool IsTag = false;              // Token reprezentuje znacku
        public bool IsOpening = false;          // Token reprezentuje otevírací znacku
        public bool IsInTable = false;          // Token reprezentuje znacku v tabulce
        public string TagName;                  // Tag reprezentuje zadaný element
        public string OutputTagName;            // Název tagu, do kterého se má token vypsat (pro hypertextový odkaz v případě diagnostiky)
        public bool IsParagraph = false;        // Element je paragraph (začíná velkým písmenem)
        public bool IsPlainTag = false;         // Token je nějaký další tag, který není odstavec
        public bool IsTableTag = false;         // Token reprezentuje nějaký tag tvořící tabulku
        public bool IsFootnoteTag = false;      // Token reprezentuje nějaký tag tvořící poznámku pod čarou
        public string Attributes;               // Tag má další atributy
        public bool IsEmpty = false;            // Tag je prázdný (otevřený i uzavřený tag zároveň)
        public string Style;                    // Styl elementu

        public int TableId;                     // ID tabulky
        public int RowId;                       // ID řádku tabulky
        public int CellId;                      // ID buňky tabulky
        public int ChangeId;                    // ID změny
        public bool Printed = false;            // Tento prvek již byl vytisknut v tisku

        public bool TableIndent;                // Tento prvek má být tištěn s odsazením pro tabulky
        public bool FootnoteIndent;             // Tento prvek má být tištěn s odsazením pro poznámky

        public bool IsAmbiguousPlainTag;        // Tato poznámka pod čarou je nejednoznačná, protože by mohla být i odstavcem

        public Token(string str, bool tableIndent = false, bool footnoteIndent = false)
        {
            Text = str;
            TableIndent = tableIndent;
            FootnoteIndent = footnoteIndent;
        }

        public Token() { }

        public static Token ExtractToken(DiffResult<Token> operation)
        {
            // Equal results keep the first-side object. Type is set on that token instance, which
            // both sides share.
            var resultToken = operation.Obj1 ?? operation.Obj2;
            resultToken.Type = TranslateType(operation.Status);
            return resultToken;
        }

        /// <summary>
        /// Any other status, Modified included, maps to None.
        /// </summary>
        private static Dictionary<DiffStatus, DiffType> TypeMap = new Dictionary<DiffStatus, DiffType>(){
            { DiffStatus.Equal, DiffType.Equal },
            { DiffStatus.Deleted, DiffType.Deleted },
            { DiffStatus.Inserted, DiffType.Inserted },
        };

        private static DiffType TranslateType(DiffStatus status)
        {
            if (TypeMap.TryGetValue(status, out var type))
            {
                return type;
            }
            else
            {
                return DiffType.None;
            }
        }

        public void ResetCachedString()
        {
            _text = null;
        }

        public void Parse(string str)
        {
            var match = _tagRegex.Match(str);
            IsTag = match.Success;
            // This is also true for text, where the group is empty.
            IsOpening = match.Groups["Opening"].Value != "/";
            IsInTable = match.Groups["InTable"].Value == "Table:";
            TagName = match.Groups["TagName"].Value;
            OutputTagName = TagName;
            // Pokud jde o hypertextový odkaz, je to z historických důvodů trochu problematické. 
            // Hypertextový odkaz je potomkem paragraf (stylu), ale měl by se jevit jako obecný tag a ve výstupu to také musí být.
            if (TagName == "Hyperlink" || TagName == "hypertextovy_odkaz")
            {
                TagName = "hypertextovy_odkaz";
                OutputTagName = "Hyperlink";
            }
            Attributes = match.Groups["Attributes"].Value.TrimEnd();
            IsEmpty = match.Groups["SelfClosing"].Value == "/";
            if (IsTag)
            {
                AnalyzeTag(); // elementy
            }
            else
            {
                _text = str;
                IsText = !NotText.Contains(_text);
                IsTerminated = _text.Contains(" ");
                IsParagraph = false;
                AnalyzePost();
            }
        }

        public void AnalyzeTag()
        {
            ResetCachedString();
            IsText = false;
            IsTerminated = false;
            // TagName has at least one character whenever the regex matched. A "Table:" tag is a
            // paragraph whatever its case.
            IsParagraph = IsInTable || char.IsUpper(TagName[0]);
            IsTableTag = _tableTags.Contains(TagName);
            // This overwrites any value set earlier, so flags set by hand must come after this
            // call.
            IsAmbiguousPlainTag = Attributes.Contains(AmbiguousPlainTagAttribute); // Pokud tam je styl, nejde o poznámku pod čarou, ale o paragraf!
            IsFootnoteTag = _footnoteTags.Contains(TagName) && !IsAmbiguousPlainTag;
            AnalyzePost();
        }

        private void AnalyzePost()
        {
            IsPlainTag = IsTag && !IsParagraph;
        }

        private static List<string> _tableTags = new List<string> { "table", "row", "cell" };
        private static List<string> _footnoteTags = new List<string> { "poznamka_pod_carou", "footnote_text" };
        public static string AmbiguousPlainTagAttribute = " character_style=\"yes\"";

        public string Text
        {
            get
            {
                // Tag text is built once and cached. Changing ChangeId, the indents or the flags
                // after the first read needs ResetCachedString.
                if (_text == null && IsTag)
                {
                    var prefix = IsOpening || IsParagraph || IsTableTag || IsFootnoteTag ? "\n" : "";
                    string indent;
                    if (IsTableTag)
                    {
                        // Table gets 1 space, row 2 and cell 3. The footnote tags get 1 and 2.
                        indent = "".PadRight(_tableTags.IndexOf(OutputTagName) + 1);
                    }
                    else if (IsFootnoteTag)
                    {
                        indent = "".PadRight(_footnoteTags.IndexOf(OutputTagName) + 1);
                    }
                    else
                    {
                        indent = IsParagraph ? " " : (IsOpening ? "  " : "");
                    }
                    // An opening paragraph "P" with ChangeId 4 gives "\n <P change=\"4\">".
                    _text = $"{prefix}{(TableIndent ? "   " : (FootnoteIndent ? " " : ""))}{indent}<{(IsOpening ? "" : "/")}{(IsInTable ? "Table:" : "")}{OutputTagName}{Attributes}{(ChangeId != 0 ? $" change=\"{ChangeId}\"" : "")}{(IsAmbiguousPlainTag && !Attributes.Contains(AmbiguousPlainTagAttribute) ? AmbiguousPlainTagAttribute : "")}{(IsEmpty ? " /" : "")}>";
                }
                return _text;
            }
            set
            {
                // The setter re-parses the value but leaves Style, the ids and ChangeId as they
                // were.
                Parse(value);
            }
        }

        public override string ToString()
        {
            // Pro ladění
            string diffMark = "=";
            if (Type == DiffType.Deleted)
            {
                diffMark = "−";
            }
            else if (Type == DiffType.Inserted)
            {
                diffMark = "+";
            }

            string thisTokenText;
            if (Style == null || IsEmpty)
            {
                thisTokenText = $"{Text}";
            }
            else
            {
                thisTokenText = $"<{Style}>{Text}</{Style}>";
            }

            return diffMark + thisTokenText;
        }
    }
}
