/*
 * xUnit tests of the CompareFlatDocuments library on hand-written flat XML shaped like
 * XmlDocument's output. They cover tokenizing, inline diffs on both sides, well-formed output of
 * WriteDiff, sync points, cancellation and the splitting of a ChangeBlock. Tokenize and Paragraph
 * build the input text. AssertWrittenAsXml writes a diff through Differ.WriteDiff and loads it
 * back. Split builds one change block from lists of styles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CompareFlatDocuments.Lib;
using Xunit;

namespace ParallelReader.Tests
{
    public class CompareFlatDocumentsTests
    {
        static FlatDocument Tokenize(string body)
        {
            var document = new FlatDocument();
            // The declaration, the body tag and the line breaks match what XmlDocument writes, so
            // the tokenizer sees the same layout.
            document.Tokenize("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<body>\n" + body + "\n</body>");
            return document;
        }

        static string Paragraph(string text)
        {
            return " <Normalni>\n  <text>" + text + "</text>\n </Normalni>";
        }

        [Fact]
        public void TokenizeStylesTextDropsClosingTagsAndFlattensTables()
        {
            var document = Tokenize(
                " <Normalni>\n  <text>Jedna </text>\n  <bible_cislo_verse>5</bible_cislo_verse>\n </Normalni>\n" +
                " <table n=\"1\">\n  <row n=\"2\">\n   <cell n=\"1\">\n <Normalni>\n  <text>buňka</text>\n </Normalni>\n   </cell>\n" +
                "   <cell n=\"2\" />\n  </row>\n </table>");
            var tokens = document.Tokens;

            // The tokens carry no closing tags, and each text token takes its style from the span
            // element around it.
            Assert.DoesNotContain(tokens, t => t.IsTag && !t.IsOpening);
            var jedna = tokens.Single(t => t.Text == "Jedna ");
            Assert.Equal("text", jedna.Style);
            Assert.Equal("bible_cislo_verse", tokens.Single(t => t.Text == "5").Style);

            // Table, row and cell ids come from the n attributes, not from counting: the row is
            // written as n="2" and is read as RowId 2.
            var cellParagraph = tokens.Single(t => t.IsInTable && t.TagName == "Normalni");
            Assert.Equal((1, 2, 1), (cellParagraph.TableId, cellParagraph.RowId, cellParagraph.CellId));
            var cellText = tokens.Single(t => t.Text == "buňka");
            Assert.Equal((1, 2, 1), (cellText.TableId, cellText.RowId, cellText.CellId));
            // A self-closing cell with no paragraphs becomes one empty token named "_".
            var emptyCell = tokens.Single(t => t.IsInTable && t.CellId == 2);
            Assert.True(emptyCell.IsEmpty);
            Assert.Equal("_", emptyCell.TagName);
        }

        [Fact]
        public void CompareMarksTheChangedWordOnBothSides()
        {
            var differ = new Differ();
            differ.Compare(Tokenize(Paragraph("Jedna stará věta.")), Tokenize(Paragraph("Jedna nová věta.")));

            var previous = differ.InlineDiffPrevious.Text;
            var current = differ.InlineDiffCurrent.Text;
            // Only the changed word carries a change number, and each side keeps the other side's
            // word in its other attribute; the unchanged "Jedna " stays plain on both sides.
            Assert.Matches("<text change=\"(\\d+)\"[^>]*>stará </text>", previous);
            Assert.Matches("<text change=\"(\\d+)\"[^>]*>nová </text>", current);
            Assert.Contains("other=\"nová \"", previous);
            Assert.Contains("other=\"stará \"", current);
            Assert.Contains(">Jedna </text>", previous);
            Assert.Contains(">Jedna </text>", current);

            AssertWrittenAsXml(previous);
            AssertWrittenAsXml(current);
        }

        static void AssertWrittenAsXml(string text)
        {
            // Loading the written file checks that the diff is well-formed XML with body as its
            // root.
            var path = Path.GetTempFileName();
            Differ.WriteDiff(text, path);
            var xml = XDocument.Load(path);
            File.Delete(path);
            Assert.Equal("body", xml.Root.Name.LocalName);
        }

        [Theory]
        [InlineData(" <table n=\"1\">\n  <row n=\"1\">\n   <cell n=\"1\">\n <Normalni>\n  <text>{0}</text>\n </Normalni>\n   </cell>\n  </row>\n </table>")]
        [InlineData(" <poznamka_pod_carou>\n  <text>{0}</text>\n </poznamka_pod_carou>")]
        public void ADocumentEndingInATableOrAFootnoteIsClosed(string ending)
        {
            // The {0} in each ending is filled with stará on one side and nová on the other, so
            // the change lies in the last element and the output must still close it.
            var differ = new Differ();
            differ.Compare(Tokenize(Paragraph("Jedna.") + "\n" + string.Format(ending, "stará")),
                Tokenize(Paragraph("Jedna.") + "\n" + string.Format(ending, "nová")));

            AssertWrittenAsXml(differ.InlineDiffPrevious.Text);
            AssertWrittenAsXml(differ.InlineDiffCurrent.Text);
        }

        [Fact]
        public void ADeletedSelfClosingElementIsMarkedOnBothSides()
        {
            var differ = new Differ();
            // The master has a self-closing pb between two texts and the version has none; the
            // lone element is marked as change 1 with an empty other on both sides.
            differ.Compare(Tokenize(" <Normalni>\n  <text>a </text>\n  <pb/>\n  <text>b c</text>\n </Normalni>"),
                Tokenize(Paragraph("a b d")));

            Assert.Contains("<pb change=\"1\" other=\"\" />", differ.InlineDiffPrevious.Text);
            Assert.Contains("<pb change=\"1\" other=\"\" />", differ.InlineDiffCurrent.Text);
        }

        [Fact]
        public void AnAmbiguousTagKeepsItsAttributeOnce()
        {
            // The character_style attribute makes the tag ambiguous; its Text begins with a line
            // break and two spaces and holds the attribute once.
            var tag = new Token("<poznamka_pod_carou character_style=\"yes\">");

            Assert.True(tag.IsAmbiguousPlainTag);
            Assert.Equal("\n  <poznamka_pod_carou character_style=\"yes\">", tag.Text);
        }

        [Fact]
        public void SyncPointsStandAtTheSamePlacesOnBothSides()
        {
            var differ = new Differ();
            differ.Compare(
                Tokenize(Paragraph("Jedna věta. Druhá věta.") + "\n" + Paragraph("Stará třetí.")),
                Tokenize(Paragraph("Jedna věta. Druhá věta.") + "\n" + Paragraph("Nová třetí.")),
                new SyncPointsOptions());

            // Anchors are the texts of identifikator tokens in order, so equal strings mean both
            // sides have the same anchors in the same order.
            string Anchors(FlatDocument document) => string.Join(",", document.Tokens.Where(t => t.Style == "identifikator").Select(t => t.Text));
            Assert.Equal(Anchors(differ.InlineDiffPrevious), Anchors(differ.InlineDiffCurrent));
            // The unchanged paragraph has an anchor at its start and after each of its sentences.
            Assert.Contains(">Jedna věta. </text>\n  <identifikator>2</identifikator>\n  <text>Druhá věta.</text>\n  <identifikator>3</identifikator>",
                differ.InlineDiffCurrent.Text);
        }

        [Fact]
        public void CancelledTokenStopsCompare()
        {
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // With an already cancelled token and null options, Compare throws rather than
            // returning.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                new Differ().Compare(Tokenize(Paragraph("a b")), Tokenize(Paragraph("a c")), null, cancelled.Token));
        }

        /// <summary>
        /// One block of deletions followed by insertions, one token per given style, split.
        /// </summary>
        static List<ChangeBlock> Split(string[] deletedStyles, string[] insertedStyles)
        {
            // Each ConsumeToken is asserted to accept its token, so a refused token fails the test
            // instead of going missing from the block.
            var block = new ChangeBlock(null);
            foreach (var style in deletedStyles)
            {
                Assert.True(block.ConsumeToken(new Token("d ") { Type = DiffType.Deleted, Style = style }));
            }
            foreach (var style in insertedStyles)
            {
                Assert.True(block.ConsumeToken(new Token("i ") { Type = DiffType.Inserted, Style = style }));
            }
            return block.Split().ToList();
        }

        static string Styles(List<Token> tokens) => string.Join(",", tokens.Select(t => t.Style));

        [Fact]
        public void SplitAtInsertedStyleCutsTwiceAndKeepsTheLastDeletion()
        {
            // Worked split, with v for bible_cislo_verse, d for doplneny_text and t for text:
            // deletions v,d,v,d against insertions v,t,v,t give three blocks. These are v against
            // v,t, then d,v against v,t, then a lone d, which becomes a pure deletion.
            var blocks = Split(new[] { "bible_cislo_verse", "doplneny_text", "bible_cislo_verse", "doplneny_text" },
                new[] { "bible_cislo_verse", "text", "bible_cislo_verse", "text" });

            Assert.Equal(3, blocks.Count);
            Assert.Equal("bible_cislo_verse", Styles(blocks[0].Deletions));
            Assert.Equal("bible_cislo_verse,text", Styles(blocks[0].Insertions));
            Assert.Equal("doplneny_text,bible_cislo_verse", Styles(blocks[1].Deletions));
            Assert.Equal("bible_cislo_verse,text", Styles(blocks[1].Insertions));
            Assert.Equal("doplneny_text", Styles(blocks[2].Deletions));
            Assert.Empty(blocks[2].Insertions);
            Assert.Equal(DiffType.Deleted, blocks[2].Type);
        }

        [Fact]
        public void SplitAtCommonStyleChangeCutsAtEachBoundaryInTheInsertions()
        {
            // Deletions text,bible_zkratka_knihy against insertions
            // text,bible_zkratka_knihy,text,bible_zkratka_knihy are cut at the style boundaries of
            // the insertions. This gives text|text, then nothing against bible_zkratka_knihy,text,
            // then bible_zkratka_knihy|bible_zkratka_knihy.
            var blocks = Split(new[] { "text", "bible_zkratka_knihy" },
                new[] { "text", "bible_zkratka_knihy", "text", "bible_zkratka_knihy" });

            Assert.Equal(3, blocks.Count);
            Assert.Equal("text|text", Styles(blocks[0].Deletions) + "|" + Styles(blocks[0].Insertions));
            Assert.Equal("|bible_zkratka_knihy,text", Styles(blocks[1].Deletions) + "|" + Styles(blocks[1].Insertions));
            Assert.Equal("bible_zkratka_knihy|bible_zkratka_knihy", Styles(blocks[2].Deletions) + "|" + Styles(blocks[2].Insertions));
        }
    }
}
