/*
 * Checks that Constants reads the sync-point table from the program directory, and that a
 * Workspace built from a folder's specification lines sets up order, master, enabled versions,
 * sync points, abbreviations and the highlight flag. Checks that it saves and reads these back,
 * and how it decides ComparisonNecessary from common points. Each test builds its own
 * three-version folder through ThreeVersions and disposes it with using.
 */
using System.IO;
using System.Linq;
using ParallelReader.Lib;
using Xunit;
using static ParallelReader.Tests.Folder;

namespace ParallelReader.Tests
{
    public class WorkspaceTests
    {
        /// <summary>
        /// Three one-paragraph versions, so a version left out of a specification line (b in most
        /// tests) still shows up in the workspace.
        /// </summary>
        static Folder ThreeVersions()
        {
            var folder = new Folder();
            foreach (var name in new[] { "a", "b", "c" })
            {
                folder.Docx(name, P(R("Text " + name + ".")));
            }
            return folder;
        }

        [Fact]
        public void ConstantsReadTheSharedScript()
        {
            var constants = new Constants(ProgramDirectory);

            Assert.Equal("identifikator", constants.IdentifierStyle);
            // The keys keep this fixed order, and the number properties run 1 to 6 in the same
            // order, so hranice vět is 1 and verš is 5.
            Assert.Equal(new[] { "hranice vět", "foliace", "kniha", "kapitola", "verš", "hyperlemma" }, constants.SyncPointsProperties.Keys);
            Assert.Equal("1 2 3 4 5 6", string.Join(" ", constants.SyncPointsProperties.Values.Select(p => p["number"].ToString())));
            Assert.Equal("identifikator", constants.SyncPointsProperties["hranice vět"]["class"].ToString());
            Assert.Equal("bible_cislo_verse", constants.SyncPointsProperties["verš"]["class"].ToString());
        }

        [Fact]
        public void ChoosingAFolderReadsItsSpecification()
        {
            using var folder = ThreeVersions();
            // Each line is tab-separated: name, semicolon-separated sync points, abbreviation, and
            // an optional flag. The first line's version, c, becomes master; b, not listed, goes
            // after the listed ones and stays disabled. The unknown point neznámý leaves only
            // foliace in c's points.
            var workspace = folder.Choose("c\tfoliace; neznámý\tCC\tzvýrazňovat změny", "a\thranice vět; verš\tAA");

            Assert.Equal(new[] { "c", "a", "b" }, workspace.DocumentsOrder);
            var (a, b, c) = (workspace.Documents["a"], workspace.Documents["b"], workspace.Documents["c"]);
            Assert.Same(c, workspace.MasterDocument);
            Assert.True(c.IsMaster && c.Enabled && a.Enabled);
            Assert.False(a.IsMaster || b.Enabled);
            Assert.Equal(new[] { "foliace" }, c.SyncPoints);
            Assert.Equal(new[] { "hranice vět", "verš" }, a.SyncPoints.OrderBy(s => s));
            // b was never given an abbreviation, yet it reads back as "A".
            Assert.Equal(("CC", "AA", "A"), (c.Abbreviation, a.Abbreviation, b.Abbreviation));
            Assert.True(workspace.HighlightChanges);
            // SecondaryDocuments holds only a, because b is disabled and c is master; appending
            // the master gives the order WebApp fills its inputs in.
            Assert.Equal(new[] { "a", "c" }, workspace.SecondaryDocuments.Select(d => d.Name).Concat(new[] { workspace.MasterDocument.Name }));
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            using var folder = ThreeVersions();
            var workspace = folder.Choose("c\tfoliace\tCC", "a\tverš\tAA");
            workspace.Documents["a"].SyncPoints.Add("hranice vět");
            workspace.Documents["a"].Abbreviation = "X";
            workspace.HighlightChanges = true;

            workspace.Save();
            // Choose with no lines reads back the specification that Save just wrote.
            var again = folder.Choose();

            // Only the two enabled versions are written. The highlight flag lands as the fourth
            // field of a's line, and hranice vět comes before verš there although it was added
            // later.
            Assert.Equal(2, File.ReadAllLines(workspace.Specification.FullName).Length);
            Assert.Equal("a\thranice vět; verš\tX\tzvýrazňovat změny", File.ReadAllLines(workspace.Specification.FullName)[1]);
            Assert.Equal(workspace.DocumentsOrder, again.DocumentsOrder);
            Assert.Equal("c", again.MasterDocument.Name);
            Assert.False(again.Documents["b"].Enabled);
            Assert.Equal(new[] { "hranice vět", "verš" }, again.Documents["a"].SyncPoints.OrderBy(s => s));
            Assert.Equal(("CC", "X"), (again.Documents["c"].Abbreviation, again.Documents["a"].Abbreviation));
            Assert.True(again.HighlightChanges);
        }

        [Fact]
        public void CommonPointsDecideTheComparison()
        {
            using var folder = ThreeVersions();
            var workspace = folder.Choose("a\t\tA", "b\tverš; hranice vět\tB", "c\tfoliace\tC");
            var (a, b, c) = (workspace.Documents["a"], workspace.Documents["b"], workspace.Documents["c"]);

            // b's points are shown by number, ascending and comma-joined: hranice vět is 1 and
            // verš is 5.
            Assert.Equal("1, 5", b.CommonPointNumbers);
            Assert.True(b.ComparisonNecessary);
            // b, holding hranice vět, needs a comparison; c, with foliace alone, does not. Master
            // a needs one because b does.
            Assert.False(c.ComparisonNecessary);
            Assert.True(a.ComparisonNecessary);

            // The value stays as first worked out and changes only after the status is set to
            // Reconfigured, as WebApp.Instantiate does.
            c.SyncPoints.Add("hranice vět");
            Assert.False(c.ComparisonNecessary);
            c.Status = ComponentStatus.Reconfigured;
            Assert.True(c.ComparisonNecessary);
        }

        [Fact]
        public void MasterIsComparedOnlyWhenAnEnabledSecondaryIs()
        {
            using var folder = ThreeVersions();
            var workspace = folder.Choose("a\t\tA", "b\tfoliace\tB", "c\thranice vět\tC");
            // c holds hranice vět, but once disabled it no longer counts. b has only foliace, so
            // no enabled secondary needs comparing and neither does master a.
            workspace.Documents["c"].Enabled = false;

            Assert.False(workspace.Documents["a"].ComparisonNecessary);
        }
    }
}
