/*
 * Keeps the settings of one source directory: constants, documents by name, their order, the
 * master and the output locations. ChangeSourceDirectory derives the web-app directory and the
 * sources.tsv path, so it must run before documents are created. LoadSpecification reads that
 * tab-separated file, AssignAbbreviations fills in the gaps, and Save writes the same columns
 * back. Documents and DocumentsOrder are not created here and must be assigned before loading or
 * saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ParallelReader.Lib
{
    public class Workspace
    {
        public Constants Constants;
        public List<string> AllCommonPoints;
        public DirectoryInfo SourceDirectory;
        public DirectoryInfo OutputBaseDirectory;
        public DirectoryInfo WebAppDirectory;
        public List<string> DocumentsOrder;
        public FileInfo Specification;
        public Dictionary<string, Document> Documents;
        public Document MasterDocument;
        public string AssemblyDirectory;
        public string BaseDirectory;
        public bool HighlightChanges;

        public Workspace(Constants constants, string assemblyDirectory, string baseDirectory)
        {
            Constants = constants;
            AssemblyDirectory = assemblyDirectory;
            BaseDirectory = baseDirectory;
            OutputBaseDirectory = new DirectoryInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Parallel Reader"
            ));
            // With no constants, AllCommonPoints stays null.
            if (Constants != null)
            {
                AllCommonPoints = new List<string>(Constants.SyncPointsProperties.Keys);
            }
        }

        public void ChangeSourceDirectory(DirectoryInfo sourceDirectory)
        {
            SourceDirectory = sourceDirectory;
            // Example: C:\Texts\Bible becomes C-Texts-Bible, a single folder name under the output
            // base.
            var encodedPath = SourceDirectory.FullName.Replace("\\", "-").Replace(":", "");
            WebAppDirectory = new DirectoryInfo(Path.Combine(OutputBaseDirectory.FullName, encodedPath));
            Specification = new FileInfo(Path.Combine(WebAppDirectory.FullName, "sources.tsv"));
            WebAppDirectory.Create();
        }

        public void LoadSpecification()
        {
            if (!Specification.Exists)
            {
                // Without a specification, the order and document flags keep their current values.
                return;
            }
            // Only the order is cleared; Enabled, IsMaster and other flags set by an earlier load
            // stay on the documents.
            DocumentsOrder.Clear();
            var lines = File.ReadLines(Specification.FullName);
            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var tabs = line.Split('\t');
                    var name = tabs[0];
                    // Columns are name, semicolon-separated sync points, abbreviation and
                    // highlight marker. Names without a loaded document are skipped, and unknown
                    // sync points are filtered out.
                    if (Documents.ContainsKey(name))
                    {
                        Documents[name].Enabled = true;
                        DocumentsOrder.Add(name);
                        // The first known name in the file becomes the master.
                        if (DocumentsOrder.Count == 1)
                        {
                            Documents[name].IsMaster = true;
                        }
                        if (tabs.Length > 1)
                        {
                            Documents[name].SyncPoints.UnionWith(tabs[1].Split(';').Select(cp => cp.Trim()).Where(cp => Constants.SyncPointsProperties.ContainsKey(cp)));
                        }
                        if (tabs.Length > 2)
                        {
                            Documents[name].Abbreviation = tabs[2].Trim();
                        }
                        if (tabs.Length > 3)
                        {
                            // Only the exact marker text that Save writes enables highlighting;
                            // any other value passes false, which the document ignores.
                            Documents[name].HighlightChanges = (tabs[3] == "zvýrazňovat změny");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends documents missing from the file to the order, so Save and SecondaryDocuments
        /// include them, and lets each document without an abbreviation pick a free letter.
        /// </summary>
        public void AssignAbbreviations()
        {
            foreach (Document document in Documents.Values)
            {
                if (!DocumentsOrder.Contains(document.Name))
                {
                    DocumentsOrder.Add(document.Name);
                }
                if (string.IsNullOrWhiteSpace(document.Abbreviation))
                {
                    document.AssignAbbreviation();
                }
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            // Only enabled documents are written, in DocumentsOrder order. Sync points follow
            // AllCommonPoints order and are joined by "; ", which the trim in LoadSpecification
            // reads back. Example line: name, "P1; P2", A and an empty fourth column, separated by
            // tabs.
            foreach (var name in DocumentsOrder)
            {
                var document = Documents[name];
                if (!document.Enabled)
                {
                    continue;
                }
                var syncPoints = new List<string>();
                foreach (var syncPoint in AllCommonPoints)
                {
                    if (document.SyncPoints.Contains(syncPoint))
                    {
                        syncPoints.Add(syncPoint);
                    }
                }
                var epilogue = document.HighlightChanges ? "zvýrazňovat změny" : "";
                lines.Add(name + "\t" + string.Join("; ", syncPoints) + "\t" + document.Abbreviation + "\t" + epilogue);
            }
            WebAppDirectory.Create();
            File.WriteAllLines(Specification.FullName, lines);
        }

        /// <summary>
        /// The sequence is enumerated lazily, so it reflects the current order and flags; every
        /// name in DocumentsOrder must be a key of Documents.
        /// </summary>
        public IEnumerable<Document> SecondaryDocuments
        {
            get
            {
                foreach (string name in DocumentsOrder)
                {
                    var document = Documents[name];
                    if (document.Enabled && !document.IsMaster)
                    {
                        yield return document;
                    }
                }
            }
        }

        public string WebAppURL
        {
            get
            {
                // Built from the source directory's name plus .html on a fixed local address.
                return "http://localhost:5000/" + SourceDirectory.Name + ".html";
            }
        }
    }
}
