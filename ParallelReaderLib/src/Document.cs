/*
 * Describes one source file in the workspace: its name without extension, an output folder under
 * the web-app directory, its chosen sync points, an abbreviation and an enabled flag.
 * ComparisonNecessary is computed lazily and cached through Status. A master needs comparison when
 * any enabled secondary does, and a secondary needs it when any of its sync points has the
 * identifier class. IsMaster and HighlightChanges write through to the Workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ParallelReader.Lib
{
    public class Document
    {
        private bool _isMaster;
        public Workspace Workspace;
        public Constants Constants;
        public FileInfo FileInfo;
        public DirectoryInfo PerSourceDir;
        public HashSet<string> SyncPoints;
        public string Abbreviation;
        bool _comparisonNecessary;
        public ComponentStatus Status;

        public bool Enabled { get; set; }

        public Document(FileInfo fileInfo, Workspace workspace)
        {
            Workspace = workspace;
            Constants = this.Workspace.Constants;
            FileInfo = fileInfo;
            SyncPoints = new HashSet<string>();
            // FileInfo must already be set because Name derives from it, and the workspace's
            // WebAppDirectory must already be set.
            PerSourceDir = new DirectoryInfo(Path.Combine(Workspace.WebAppDirectory.FullName, this.Name));
        }

        public bool IsMaster
        {
            get
            {
                return _isMaster;
            }
            // Clearing the flag leaves Workspace.MasterDocument unchanged; only setting it
            // registers this document.
            set
            {
                if (_isMaster == value)
                {
                    return;
                }
                _isMaster = value;
                if (_isMaster)
                {
                    Workspace.MasterDocument = this;
                }
            }
        }

        /// <summary>
        /// Example: report.docx gives report.
        /// </summary>
        public string Name { get { return this.FileInfo.Name.Substring(0, FileInfo.Name.Length - FileInfo.Extension.Length); } }

        public string CommonPointNumbers
        {
            get
            {
                var numbers = new List<string>();
                // Numbers follow the order of SyncPointsProperties, not of SyncPoints, and each
                // property map needs a number entry. Example: chosen points numbered 1 and 3 give
                // "1, 3".
                foreach (KeyValuePair<string, Dictionary<string, Object>> kv in Constants.SyncPointsProperties)
                {
                    if (SyncPoints.Contains(kv.Key))
                    {
                        numbers.Add(kv.Value["number"].ToString());
                    }
                }
                return string.Join(", ", numbers);
            }
        }

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Abbreviation))
            {
                // Example: abbreviation A and name report give "A – report".
                return Abbreviation + " – " + Name;
            }
            else
            {
                return Name;
            }
        }

        public bool ComparisonNecessary
        {
            get
            {
                // The value is recomputed only when Status is Uninitialized or Reconfigured; after
                // that the cached value is returned until Status is reset.
                if (Status == ComponentStatus.Uninitialized || Status == ComponentStatus.Reconfigured)
                {
                    _comparisonNecessary = IsComparisonNecessary();
                    Status = ComponentStatus.Initialized;
                }
                return this._comparisonNecessary;
            }
            set
            {
                // Only the master may set the value, and the next recomputation overwrites it
                // while Status is Uninitialized or Reconfigured.
                if (!_isMaster)
                {
                    throw new Exception();
                }
                _comparisonNecessary = value;
            }
        }

        private bool IsComparisonNecessary()
        {
            if (this._isMaster)
            {
                foreach (Document document in Workspace.SecondaryDocuments)
                {
                    if (document.ComparisonNecessary)
                    {
                        return true;
                    }
                }
            }
            else
            {
                foreach (string syncPoint in SyncPoints)
                {
                    // Each sync point must be a key in SyncPointsProperties with a class entry;
                    // LoadSpecification only adds keys that exist there.
                    if (Constants.SyncPointsProperties[syncPoint]["class"].ToString() == Constants.IdentifierStyle)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal void AssignAbbreviation()
        {
            if (!string.IsNullOrWhiteSpace(Abbreviation))
            {
                return;
            }
            var usedAbbreviations = new HashSet<string>();
            foreach (Document document in Workspace.Documents.Values)
            {
                if (document == this)
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(document.Abbreviation))
                {
                    usedAbbreviations.Add(document.Abbreviation);
                }
            }
            // Tries letters from A upward, one per document in the workspace, and keeps the first
            // unused one; if all are taken, Abbreviation stays unset. Example: with three
            // documents and A and C used elsewhere, this one gets B.
            for (int increment = 0; increment < Workspace.Documents.Count; increment++)
            {
                var abbreviation = ((char)(65 + increment)).ToString();
                if (!usedAbbreviations.Contains(abbreviation))
                {
                    Abbreviation = abbreviation;
                    break;
                }
            }
        }

        public bool HighlightChanges
        {
            get
            {
                return Workspace.HighlightChanges;
            }
            set
            {
                // False is ignored, so a document can turn highlighting on for the whole workspace
                // but never off.
                if (value)
                {
                    // must not be tri-state, just enable it for the whole workspace
                    Workspace.HighlightChanges = true;
                }
            }
        }
    }
}
