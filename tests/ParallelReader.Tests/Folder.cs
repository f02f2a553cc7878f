/*
 * Builds .docx files in a fresh temporary folder and loads them into a Workspace the way the
 * application does after a folder is chosen. Docx zips a body made with P and R together with a
 * fixed styles part. Choose writes the optional specification, lists the .docx files and lets the
 * workspace load its settings. Dispose removes the whole temporary tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ParallelReader.Lib;

namespace ParallelReader.Tests
{
    /// <summary>
    /// A temporary folder of .docx versions (only the two parts the converter reads), chosen as
    /// MainWindow.ChooseDirectoryButton_Click does.
    /// </summary>
    public sealed class Folder : IDisposable
    {
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Normal is the default paragraph style, so unstyled paragraphs get it; the names drive
        /// element names, e.g. Nadpis 1 becomes Nadpis and Bible - číslo verše becomes
        /// bible_cislo_verse.
        /// </summary>
        const string Styles =
            "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normální\"/></w:style>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"Nadpis 1\"/></w:style>" +
            "<w:style w:type=\"character\" w:styleId=\"Verse\"><w:name w:val=\"Bible - číslo verše\"/></w:style>";

        public static readonly string ProgramDirectory = FindProgramDirectory();
        public readonly DirectoryInfo Directory;

        public Folder()
        {
            // The source folder is always named Zdroj inside a unique pr- folder, so output names
            // such as Zdroj.html are fixed and separate folders do not collide.
            Directory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "pr-" + Guid.NewGuid().ToString("N"), "Zdroj"));
            Directory.Create();
        }

        static string FindProgramDirectory()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the folder holding ParallelReader.sln, then
            // returns its ParallelReader subfolder.
            while (!File.Exists(Path.Combine(directory.FullName, "ParallelReader.sln")))
            {
                directory = directory.Parent;
            }
            return Path.Combine(directory.FullName, "ParallelReader");
        }

        public static string R(string text, string style = null)
        {
            var properties = style == null ? "" : $"<w:rPr><w:rStyle w:val=\"{style}\"/></w:rPr>";
            // The text goes in unescaped, so callers must pass & as &amp;; xml:space keeps its
            // outer spaces.
            return $"<w:r>{properties}<w:t xml:space=\"preserve\">{text}</w:t></w:r>";
        }

        public static string P(params string[] runs)
        {
            return "<w:p>" + string.Concat(runs) + "</w:p>";
        }

        public void Docx(string name, params string[] body)
        {
            using var zip = ZipFile.Open(Path.Combine(Directory.FullName, name + ".docx"), ZipArchiveMode.Create);
            Entry(zip, "word/document.xml", $"<w:document xmlns:w=\"{W}\"><w:body>{string.Concat(body)}</w:body></w:document>");
            Entry(zip, "word/styles.xml", $"<w:styles xmlns:w=\"{W}\">{Styles}</w:styles>");
        }

        static void Entry(ZipArchive zip, string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }

        /// <summary>
        /// The calls of ChooseDirectoryButton_Click, with sources.tsv written first when lines are
        /// given.
        /// </summary>
        public Workspace Choose(params string[] specification)
        {
            // The specification is written after ChangeSourceDirectory and before
            // LoadSpecification, which reads it.
            var workspace = new Workspace(new Constants(ProgramDirectory), AppContext.BaseDirectory, ProgramDirectory);
            workspace.ChangeSourceDirectory(Directory);
            if (specification.Length > 0)
            {
                File.WriteAllLines(workspace.Specification.FullName, specification);
            }
            workspace.Documents = new Dictionary<string, Document>();
            // Files are added sorted by name, and DocumentsOrder starts from the dictionary's
            // keys.
            foreach (var file in workspace.SourceDirectory.EnumerateFiles("*.docx").OrderBy(f => f.Name))
            {
                var document = new Document(file, workspace);
                workspace.Documents[document.Name] = document;
            }
            workspace.DocumentsOrder = new List<string>(workspace.Documents.Keys);
            workspace.LoadSpecification();
            workspace.AssignAbbreviations();
            return workspace;
        }

        public void Dispose()
        {
            // Deletes the unique pr- parent, not only Zdroj.
            Directory.Parent.Delete(true);
        }
    }
}
