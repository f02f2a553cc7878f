/*
 * End-to-end tests of WebApp over .docx files made by Folder. Align runs Instantiate and
 * CreateAsync on a chosen workspace, and the tests read the written pages back from
 * WebAppDirectory. They cover comparing versions with the master, shared anchors and a version
 * left uncompared. They also cover the missing page when nothing is used or the run is cancelled,
 * a compared version's inputs, and the exact XML the converter writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ParallelReader.Lib;
using ParallelReader.Lib.Components;
using Xunit;
using static ParallelReader.Tests.Folder;

namespace ParallelReader.Tests
{
    public class WebAppTests
    {
        static async Task<string> Align(Workspace workspace, CreateWebAppProgressInfo[] last = null, CancellationToken cancellationToken = default)
        {
            var webApp = new WebApp(workspace);
            webApp.Instantiate();
            // The last progress report is kept in last[0] when an array is passed; the tests treat
            // a null result as success and a non-null string as no page written.
            return await webApp.CreateAsync(progress => { if (last != null) last[0] = progress; }, cancellationToken);
        }

        static string Read(Workspace workspace, params string[] path)
        {
            return File.ReadAllText(Path.Combine(new[] { workspace.WebAppDirectory.FullName }.Concat(path).ToArray()));
        }

        [Fact]
        public async Task AlignComparesEachVersionWithTheMasterAndWritesThePage()
        {
            using var folder = new Folder();
            folder.Docx("hlavni", P(R("Jedna stará věta. Druhá věta.")));
            folder.Docx("druhy", P(R("Jedna nová věta. Druhá věta.")));
            folder.Docx("treti", P(R("Jedna stará věta. Druhá kniha.")));
            // Specification lines are tab-separated: name, then classes such as hranice vět, then
            // abbreviation. The master line leaves the classes empty.
            var workspace = folder.Choose("hlavni\t\tH", "treti\thranice vět\tT", "druhy\thranice vět\tD");
            var last = new CreateWebAppProgressInfo[1];

            Assert.Null(await Align(workspace, last));

            var page = Read(workspace, "Zdroj.html");
            // Versions appear in specification order hlavni, treti, druhy, not in the alphabetical
            // order the files were listed in.
            Assert.Equal(new[] { "hlavni", "treti", "druhy" }, Regex.Matches(page, "data-name=\"([^\"]+)\"").Select(m => m.Groups[1].Value));
            Assert.Contains("<h2>H – hlavni</h2>", page);
            Assert.Contains("<body>", page);
            Assert.True(File.Exists(Path.Combine(workspace.WebAppDirectory.FullName, "dist", "sync_points.js")));
            // Every document, the master included, ends with progress 1.0.
            Assert.Equal(new[] { "druhy", "hlavni", "treti" }, last[0].DocumentStatus.Keys.OrderBy(k => k));
            Assert.All(last[0].DocumentStatus.Values, status => Assert.Equal(1.0, status.Value));

            // In a version's HTML a changed span carries data-change and the master's text in
            // title, e.g. nová with title stará.
            var druhy = Read(workspace, "druhy", "Zdroj.diff.xml.html");
            Assert.Matches("<span class=\"text\" data-change=\"\\d+\"[^>]*>nová </span>", druhy);
            Assert.Contains("title=\"stará \"", druhy);
            Assert.Contains("<span class=\"identifikator\">", druhy);
            var treti = Read(workspace, "treti", "Zdroj.diff.xml.html");
            Assert.Matches("data-change=\"\\d+\"[^>]*>kniha.</span>", treti);
            var master = Read(workspace, "hlavni", "Zdroj.diff.xml.html");
            // Every anchor of a version has its counterpart in the master, the last one included.
            string Anchors(string html, string prefix) => string.Join(",", Regex.Matches(html, "<span class=\"identifikator\">" + prefix + "(\\d+)</span>").Select(m => m.Groups[1].Value));
            // The master's anchors carry the version's name as a prefix, e.g. druhy:2, and must
            // list the same numbers as the version's own anchors.
            Assert.Equal(Anchors(druhy, ""), Anchors(master, "druhy:"));
            Assert.Equal(Anchors(treti, ""), Anchors(master, "treti:"));
            Assert.StartsWith("<div><p class=\"Normalni\">", master);
        }

        [Fact]
        public async Task VersionSharingOnlyFoliaceIsNotCompared()
        {
            using var folder = new Folder();
            folder.Docx("hlavni", P(R("Jedna stará věta.")));
            folder.Docx("druhy", P(R("Jedna nová věta.")));
            // druhy has only the foliace class, so it gets the plain Zdroj.xml.html without marks
            // and no diff file, while zvýrazňovat změny on the master puts the highlight class on
            // the page body.
            var workspace = folder.Choose("hlavni\t\tH\tzvýrazňovat změny", "druhy\tfoliace\tD");

            Assert.Null(await Align(workspace));

            var druhy = Read(workspace, "druhy", "Zdroj.xml.html");
            Assert.Equal("<div><p class=\"Normalni\"><span class=\"text\">Jedna nová věta.</span></p></div>", druhy.Trim());
            Assert.False(File.Exists(Path.Combine(workspace.WebAppDirectory.FullName, "druhy", "Zdroj.diff.xml")));
            Assert.Contains("Jedna stará věta.", Read(workspace, "hlavni", "Zdroj.xml.html"));
            var page = Read(workspace, "Zdroj.html");
            Assert.Contains("<body class=\"highlight\">", page);
            Assert.Contains("data-classes=\"foliace\"", page);
        }

        [Fact]
        public async Task AlignWithoutUsedVersionsOrCancelledWritesNoPage()
        {
            using var folder = new Folder();
            folder.Docx("hlavni", P(R("Jedna věta.")));
            folder.Docx("druhy", P(R("Jedna nová věta.")));
            var page = Path.Combine(folder.Directory.FullName, "Zdroj.html");

            // Choose() writes no specification, so no version is used and Align returns a non-null
            // string.
            Assert.NotNull(await Align(folder.Choose()));
            Assert.False(File.Exists(page));

            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var workspace = folder.Choose("hlavni\t\tH", "druhy\thranice vět\tD");
            // With a cancelled token CreateAsync throws, and the page is still absent.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Align(workspace, null, cancelled.Token));
            Assert.False(File.Exists(page));
        }

        [Fact]
        public void AComparedVersionsHtmlTakesBothXmlDocumentsAsInputs()
        {
            using var folder = new Folder();
            folder.Docx("hlavni", P(R("Jedna věta.")));
            folder.Docx("druhy", P(R("Jedna nová věta.")));
            var workspace = folder.Choose("hlavni\t\tH", "druhy\thranice vět\tD");
            var webApp = new WebApp(workspace);

            // Construction alone is enough: Inputs lists the master's XmlDocument first, then the
            // version's, as WebApp gives them out.
            var html = new DiffHtmlDocument(webApp, new MergedMasterXmlDiff(webApp), workspace.Documents["druhy"]);

            Assert.Equal(new[] { webApp.GetXmlDocument(workspace.MasterDocument), webApp.GetXmlDocument(workspace.Documents["druhy"]) }, html.Inputs());
        }

        [Fact]
        public async Task ConverterNamesElementsJoinsRunsAndKeepsTables()
        {
            using var folder = new Folder();
            // Covers a heading over two runs, an empty paragraph, a styled run, a run with an
            // escaped ampersand and a tab, and a table with a text cell and an empty cell.
            folder.Docx("hlavni",
                "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr>" + R("Kapitola ") + R("první") + "</w:p>",
                P(),
                P(R("Verš "), R("5", "Verse"), "<w:r><w:t xml:space=\"preserve\"> a &amp; b</w:t><w:tab/><w:t>c</w:t></w:r>"),
                "<w:tbl><w:tr><w:tc>" + P(R("buňka")) + "</w:tc><w:tc>" + P() + "</w:tc></w:tr></w:tbl>");
            var workspace = folder.Choose("hlavni\t\tH");
            var xmlDocument = new ParallelReader.Lib.Components.XmlDocument(workspace.MasterDocument);

            await xmlDocument.CreateAsync(CancellationToken.None);

            // Heading1 is named Nadpis 1, giving Nadpis; the empty paragraph leaves no line; the
            // tab becomes a space; and & is escaped again.
            Assert.Equal(string.Join("\n",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                "<body>",
                " <Nadpis>",
                "  <text>Kapitola první</text>",
                " </Nadpis>",
                " <Normalni>",
                "  <text xml:space=\"preserve\">Verš </text>",
                "  <bible_cislo_verse>5</bible_cislo_verse>",
                "  <text xml:space=\"preserve\"> a &amp; b c</text>",
                " </Normalni>",
                " <table n=\"1\">",
                "  <row n=\"1\">",
                "   <cell n=\"1\">",
                " <Normalni>",
                "  <text>buňka</text>",
                " </Normalni>",
                "   </cell>",
                "   <cell n=\"2\" />",
                "  </row>",
                " </table>",
                "</body>") + "\n", File.ReadAllText(xmlDocument.Result.FullName));
        }
    }
}
