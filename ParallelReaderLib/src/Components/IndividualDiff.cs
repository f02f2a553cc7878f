/*
 * Runs one comparison between the master and a secondary document. The constructor links the two
 * XmlDocuments as inputs and also sets them as the DiffHtmlDocument's named inputs "master" and
 * "secondary". It then adds itself to the MergedMasterXmlDiff. CreateAsync builds both XML files,
 * tokenizes them as FlatDocuments and lets Differ compare them with sync points. It writes one
 * marked file per side, at paths that are fixed before CreateAsync runs.
 */
using CompareFlatDocuments.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ParallelReader.Lib.Components
{
    /// <summary>
    /// Compares one secondary document with the master and writes an inline-marked XML for each
    /// side; the master's side goes on to the MergedMasterXmlDiff.
    /// </summary>
    public class IndividualDiff : ComponentBase
    {
        XmlDocument _masterXmlDocument;
        public XmlDocument SecondaryXmlDocument;
        public FileInfo MasterResult;
        public FileInfo SecondaryResult;
        List<ComponentBase> _inputs;
        List<ComponentBase> _outputs;

        public IndividualDiff(DiffHtmlDocument diffHtmlDocument, MergedMasterXmlDiff mergedMasterXmlDiff, Document document)
        {
            var webApp = diffHtmlDocument.WebApp;
            _masterXmlDocument = webApp.GetXmlDocument(webApp.Workspace.MasterDocument);
            SecondaryXmlDocument = webApp.GetXmlDocument(document);
            diffHtmlDocument._inputs = new Dictionary<string, ComponentBase> { { "master", _masterXmlDocument }, { "secondary", SecondaryXmlDocument } };
            // Both outputs live in the secondary document's own folder and are named after the
            // source directory, e.g. Zdroj.diff.xml and Zdroj.master.diff.xml.
            var basePath = Path.Combine(document.PerSourceDir.FullName, webApp.Workspace.SourceDirectory.Name);
            SecondaryResult = new FileInfo(basePath + ".diff.xml");
            MasterResult = new FileInfo(basePath + ".master.diff.xml");
            _inputs = new List<ComponentBase> { _masterXmlDocument, SecondaryXmlDocument };
            _outputs = new List<ComponentBase> { diffHtmlDocument, mergedMasterXmlDiff };
            mergedMasterXmlDiff.Add(this);
        }

        /// <summary>
        /// Progress is reported between the awaits, on the caller's thread, and stays below 0.9,
        /// where the HTML step takes over.
        /// </summary>
        public async Task CreateAsync(Action<CreateHtmlProgressInfo> progress, CancellationToken cancellationToken)
        {
            ReportProgress(progress, 0.1, "converting to XML...");
            // Master and secondary XML are built one after the other; each must exist on disk
            // before Compare reads it.
            await _masterXmlDocument.CreateAsync(cancellationToken);
            await SecondaryXmlDocument.CreateAsync(cancellationToken);
            ReportProgress(progress, 0.3, "comparing...");
            // The compare runs on the thread pool; the token is also handed to Differ, which stops
            // with an OperationCanceledException when it is cancelled.
            await Task.Run(() => Compare(cancellationToken), cancellationToken);
            // Status is set only after both diff files are written; a failed or cancelled compare
            // leaves it as it was.
            Status = ComponentStatus.Initialized;
        }

        private void Compare(CancellationToken cancellationToken)
        {
            var master = new FlatDocument();
            master.Tokenize(File.ReadAllText(_masterXmlDocument.Result.FullName));
            var secondary = new FlatDocument();
            secondary.Tokenize(File.ReadAllText(SecondaryXmlDocument.Result.FullName));
            var differ = new Differ();
            differ.Compare(master, secondary, new SyncPointsOptions(), cancellationToken);
            Differ.WriteDiff(differ.InlineDiffPrevious.Text, MasterResult.FullName);
            Differ.WriteDiff(differ.InlineDiffCurrent.Text, SecondaryResult.FullName);
        }

        private void ReportProgress(Action<CreateHtmlProgressInfo> progress, double value, string status)
        {
            progress?.Invoke(new CreateHtmlProgressInfo { FileName = SecondaryXmlDocument.DocxSource.Name, Value = value, Status = status });
        }
    }
}
