/*
 * Combines the master-side outputs of several individual diffs into one XML body. Merge reads each
 * diff's MasterResult, pairs the paragraphs at the same position across all files and merges their
 * span lists into Paragraphs. Write then serializes Paragraphs, so Merge must run first. A span is
 * a (class, contents) pair: spans of the identifier class get a source-name prefix, and all other
 * spans must agree in class and text across sources, or an exception is thrown.
 */
using ParallelReader.Lib.Components;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ParallelReader.Lib
{
    public class DiffCombiner
    {
        public WebApp WebApp;
        public List<IndividualDiff> Secondaries;
        public List<(string, LinkedList<(string, string)>)> Paragraphs;
        /// <summary>
        /// Matches a paragraph element indented by one space at line start, not self-closing, with
        /// its child lines up to the matching closing tag. Multiline anchors ^ at each line and
        /// Singleline lets the contents span lines. Example: " &lt;P&gt;\n  &lt;a&gt;x&lt;/a&gt;\n
        /// &lt;/P&gt;" gives name P and contents "  &lt;a&gt;x&lt;/a&gt;".
        /// </summary>
        private Regex _paragraphsRegex = new Regex(@"^ <(?<name>[A-Z][A-Za-z_]*)[^>]*?(?<!/)>\n(?<contents>.*?)\n </\k<name>>", RegexOptions.Singleline | RegexOptions.Multiline);
        /// <summary>
        /// Matches one lower-case child element on a line, either with contents or self-closing;
        /// the self-closing form fills name_if_empty and leaves contents empty.
        /// </summary>
        private Regex _spanRegex = new Regex(@" *<(?<name>[a-z_]+)[^>]*>(?<contents>.*?)</\k<name>>| *<(?<name_if_empty>[a-z_]+)[^>]*/>");

        public DiffCombiner(WebApp webApp, List<IndividualDiff> secondaries)
        {
            WebApp = webApp;
            Secondaries = secondaries;
        }

        internal void Merge()
        {
            var masterResults = new List<string>();
            foreach (var diff in Secondaries)
            {
                masterResults.Add(File.ReadAllText(diff.MasterResult.FullName));
            }
            Paragraphs = new List<(string, LinkedList<(string, string)>)>();
            var origParagraphs = new List<MatchCollection>();
            foreach (var masterResult in masterResults)
            {
                origParagraphs.Add(_paragraphsRegex.Matches(masterResult));
            }
            // The paragraph count and tag names come from the first file. Another file with fewer
            // paragraphs makes the indexer throw, and an empty Secondaries list fails at
            // origParagraphs[0].
            for (int i = 0; i < origParagraphs[0].Count; i++)
            {
                var tagName = origParagraphs[0][i].Groups["name"].Value;
                // Pilcrows are removed from every copy before merging.
                var contentTuple = Enumerable.Range(0, masterResults.Count).Select(s => origParagraphs[s][i].Groups["contents"].Value.Replace("¶", "")).ToList();
                Paragraphs.Add((tagName, MergeParagraph(contentTuple)));
            }
        }

        private LinkedList<(string, string)> MergeParagraph(List<string> paragraphTuple)
        {
            var rawSpans = new List<List<(string, string)>>();
            foreach (var paragraph in paragraphTuple)
            {
                var rawSpan = new List<(string, string)>();
                foreach (var line in paragraph.Split('\n'))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        rawSpan.Add(ParseSpan(line));
                    }
                }
                rawSpans.Add(rawSpan);
            }
            List<LinkedList<(string, string)>> spans = PreMergeSpans(rawSpans);
            // The first diff's source name prefixes the master's identifier spans, with & escaped
            // because the result is XML text. Example: name A&B and contents 12 give A&amp;B:12.
            string abbreviation = Secondaries[0].SecondaryXmlDocument.DocxSource.Name.Replace("&", "&amp;");
            string identifierClass = WebApp.Workspace.Constants.IdentifierStyle;
            var masterSpans = new LinkedList<(string, string)>();
            foreach (var (className, contents) in spans[0])
            {
                if (className == identifierClass)
                {
                    masterSpans.AddLast((identifierClass, abbreviation + ":" + contents));
                }
                else
                {
                    masterSpans.AddLast((className, contents));
                }
            }
            // The first span list is already the master, so merging starts with the second diff;
            // each pass merges into the result of the previous one.
            foreach (var (diff, secondarySpans) in Secondaries.Zip(spans, (src, span) => (src, span)).Skip(1))
            {
                var mergedSpans = new LinkedList<(string, string)>();
                string secondaryAbbreviation = diff.SecondaryXmlDocument.DocxSource.Name.Replace("&", "&amp;");
                // Spans are taken from the front of both lists. When one span is a prefix of the
                // other, the remainder is pushed back to the front and compared on the next
                // iteration.
                while (masterSpans.Count != 0)
                {
                    var masterSpan = masterSpans.First();
                    masterSpans.RemoveFirst();
                    var (masterStyle, master) = masterSpan;
                    // Identifier spans already in the master pass through without taking a
                    // secondary span, unless they end the list.
                    if (masterStyle == identifierClass)
                    {
                        mergedSpans.AddLast(masterSpan);
                        // Once the master is exhausted, the secondary may hold only one identifier
                        // span, which is added with its own prefix; any other remainder throws.
                        if (masterSpans.Count == 0)
                        {
                            if (secondarySpans.Count != 0)
                            {
                                var (secondaryStyle, secondary) = secondarySpans.First();
                                secondarySpans.RemoveFirst();
                                if (secondaryStyle == identifierClass)
                                {
                                    mergedSpans.AddLast((identifierClass, secondaryAbbreviation + ":" + secondary));
                                }
                                else
                                {
                                    throw new Exception($"{secondaryStyle}: {secondary}");
                                }
                            }
                            if (secondarySpans.Count == 0)
                            {
                                // last spans are merged
                                break;
                            }
                            else
                            {
                                // there are more spans in secondaryParagraph
                                throw new Exception(secondarySpans.ToArray().ToString());
                            }
                        }
                    }
                    else
                    {
                        // A secondary list that runs out before the master does makes First throw.
                        var secondarySpan = secondarySpans.First();
                        var (secondaryStyle, secondary) = secondarySpan;
                        secondarySpans.RemoveFirst();
                        // Tuple equality compares both class and text by value.
                        if (masterSpan == secondarySpan)
                        {
                            // the same
                            mergedSpans.AddLast(masterSpan);
                        }
                        else if (masterStyle == secondaryStyle)
                        {
                            // the same style
                            if (secondary.StartsWith(master, StringComparison.Ordinal))
                            {
                                mergedSpans.AddLast(masterSpan);
                                secondarySpans.AddFirst((secondaryStyle, secondary.Substring(master.Length)));
                            }
                            else if (master.StartsWith(secondary, StringComparison.Ordinal))
                            {
                                mergedSpans.AddLast(secondarySpan);
                                masterSpans.AddFirst((masterStyle, master.Substring(secondary.Length)));
                            }
                            else
                            {
                                // changed markup
                                throw new Exception($"{masterStyle}: {master}\n\n{secondaryStyle}: {secondary}");
                            }
                        }
                        else if (secondaryStyle == identifierClass)
                        {
                            // the match is in an empty span
                            mergedSpans.AddLast((identifierClass, secondaryAbbreviation + ":" + secondary));
                            // The master span is put back so it is compared against the next
                            // secondary span.
                            masterSpans.AddFirst(masterSpan);
                        }
                        else
                        {
                            // spans don't match
                            throw new Exception($"{secondaryStyle}: {secondary}");
                        }
                    }
                }
                // A master list that ends with another span than an identifier leaves the
                // secondary's trailing identifier behind.
                foreach (var (secondaryStyle, secondary) in secondarySpans)
                {
                    // Only identifier spans may remain, and each is appended with the secondary's
                    // prefix.
                    if (secondaryStyle != identifierClass)
                    {
                        // there are more spans in secondaryParagraph
                        throw new Exception($"{secondaryStyle}: {secondary}");
                    }
                    mergedSpans.AddLast((identifierClass, secondaryAbbreviation + ":" + secondary));
                }
                masterSpans = mergedSpans;
            }
            return masterSpans;
        }

        /// <summary>
        /// A self-closing element yields its name with empty contents, which PreMergeSpans later
        /// drops; a line with no match yields two empty strings.
        /// </summary>
        private (string, string) ParseSpan(string line)
        {
            var match = _spanRegex.Match(line);
            return (match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["name_if_empty"].Value, match.Groups["contents"].Value);
        }

        /// <summary>
        /// Drops spans with empty contents and joins consecutive spans of the same class. Dropped
        /// spans don't reset lastName, so (i, a), (b, empty), (i, c) become (i, ac).
        /// </summary>
        private List<LinkedList<(string, string)>> PreMergeSpans(List<List<(string, string)>> rawSpans)
        {
            var mergedSpans = new List<LinkedList<(string, string)>>();
            foreach (List<(string, string)> rawSpan in rawSpans)
            {
                var mergedSpan = new LinkedList<(string, string)>();
                string lastName = null;
                foreach (var (name, contents) in rawSpan)
                {
                    if (!string.IsNullOrEmpty(contents))
                    {
                        if (string.IsNullOrEmpty(lastName))
                        {
                            mergedSpan.AddLast((name, contents));
                        }
                        else if (name == lastName)
                        {
                            var (name_, contents_) = mergedSpan.Last();
                            mergedSpan.RemoveLast();
                            mergedSpan.AddLast((name_, contents_ + contents));
                        }
                        else
                        {
                            mergedSpan.AddLast((name, contents));
                        }
                        lastName = name;
                    }
                }
                mergedSpans.Add(mergedSpan);
            }
            return mergedSpans;
        }

        /// <summary>
        /// Overwrites the file with a single body element, indenting paragraphs by one space and
        /// spans by two, the layout that the paragraph and span patterns expect.
        /// </summary>
        internal void Write(FileInfo primary)
        {
            using (var writer = new StreamWriter(primary.FullName))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n<body>");
                foreach (var (paragraphTag, paragraphContentTuple) in Paragraphs)
                {
                    var spansText = string.Join("\n", paragraphContentTuple.Select(span => FormatSpan(span)));
                    writer.WriteLine(" <" + paragraphTag + ">\n" + spansText + "\n </" + paragraphTag + ">");
                }
                writer.WriteLine("</body>");
            }
        }

        /// <summary>
        /// Adds xml:space="preserve" when contents start or end with a space, so XML processing
        /// keeps that whitespace; contents are written without further escaping.
        /// </summary>
        private static string FormatSpan((string, string) span)
        {
            var (name, contents) = span;
            string preserveSpaces = "";
            if (contents.StartsWith(" ") || contents.EndsWith(" "))
            {
                preserveSpaces = " xml:space=\"preserve\"";
            }
            return $"  <{name}{preserveSpaces}>{contents}</{name}>";
        }
    }
}
