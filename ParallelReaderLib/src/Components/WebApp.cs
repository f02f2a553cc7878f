using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ParallelReader.Lib.Components
{
    /// <summary>
    /// Builds the web page of the workspace: one HTML document per used version, shown side by side
    /// in WebAppDirectory/&lt;source folder name&gt;.html.
    /// </summary>
    public class WebApp : ComponentBase
    {
        public Workspace Workspace;
        public HtmlTransformation Xslt;
        readonly Dictionary<string, XmlDocument> _xmlDocuments = new Dictionary<string, XmlDocument>();
        /// <summary>
        /// Keyed by the document's Name; the secondaries come first and the master last, as its
        /// merged diff needs every comparison.
        /// </summary>
        Dictionary<string, ComponentBase> _inputs = new Dictionary<string, ComponentBase>();
        string _outputs = "dummy";

        public WebApp(Workspace workspace)
        {
            Workspace = workspace;
            Xslt = new HtmlTransformation(workspace);
        }

        /// <summary>
        /// One XmlDocument per document, shared by every component that reads it.
        /// </summary>
        public XmlDocument GetXmlDocument(Document document)
        {
            if (!_xmlDocuments.TryGetValue(document.Name, out var xmlDocument))
            {
                xmlDocument = new XmlDocument(document);
                _xmlDocuments[document.Name] = xmlDocument;
            }
            return xmlDocument;
        }

        private Document EnabledMaster
        {
            get
            {
                var master = Workspace.MasterDocument;
                return master != null && master.Enabled ? master : null;
            }
        }

        /// <summary>
        /// Does nothing when no version is used.
        /// </summary>
        public void Instantiate()
        {
            var master = EnabledMaster;
            if (master == null)
            {
                return;
            }
            // Roles and common points may have changed since ComparisonNecessary was worked out
            // (HTMLRequiresUpdate, a moved or newly used version), so it is worked out again.
            foreach (var document in Workspace.Documents.Values.Where(document => document.Enabled))
            {
                document.Status = ComponentStatus.Reconfigured;
            }
            var mergedMasterXmlDiff = new MergedMasterXmlDiff(this);
            foreach (var document in Workspace.SecondaryDocuments)
            {
                _inputs[document.Name] = document.ComparisonNecessary
                    ? (HtmlDocumentBase)new DiffHtmlDocument(this, mergedMasterXmlDiff, document)
                    : new HtmlDocument(this, document);
            }
            _inputs[master.Name] = new HtmlDocument(this, master, master.ComparisonNecessary ? mergedMasterXmlDiff : null);
            foreach (HtmlDocumentBase htmlDocument in _inputs.Values)
            {
                htmlDocument.BindOutputs();
                htmlDocument.CheckOutputsAreBound();
            }
        }

        /// <summary>
        /// Returns null when the page is written, or a message when there is nothing to align.
        /// </summary>
        public async Task<string> CreateAsync(Action<CreateWebAppProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (EnabledMaster == null)
            {
                return "Není použit žádný text.";
            }
            await Xslt.LoadAsync();
            var progressInfo = new CreateWebAppProgressInfo();
            foreach (HtmlDocumentBase htmlDocument in _inputs.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await htmlDocument.CreateAsync(documentProgress =>
                {
                    progressInfo.DocumentStatus[documentProgress.FileName] = documentProgress;
                    progressInfo.Stage = documentProgress.FileName + ": " + documentProgress.Status;
                    progress?.Invoke(progressInfo);
                }, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            var dist = Workspace.WebAppDirectory.CreateSubdirectory("dist");
            foreach (var file in new DirectoryInfo(Path.Combine(Workspace.BaseDirectory, "dist")).GetFiles())
            {
                file.CopyTo(Path.Combine(dist.FullName, file.Name), true);
            }
            File.WriteAllText(Path.Combine(Workspace.WebAppDirectory.FullName, Workspace.SourceDirectory.Name + ".html"), Page());
            Status = ComponentStatus.Initialized;
            return null;
        }

        /// <summary>
        /// One column per used version, master first; each names its HTML, which the page's script
        /// fetches, and the classes of the common points it shares with the master (for the master,
        /// those of all secondaries).
        /// </summary>
        private string Page()
        {
            var master = EnabledMaster;
            var columns = new StringBuilder();
            foreach (var document in new[] { master }.Concat(Workspace.SecondaryDocuments))
            {
                var htmlDocument = (HtmlDocumentBase)_inputs[document.Name];
                var path = Path.GetRelativePath(Workspace.WebAppDirectory.FullName, htmlDocument.Result.FullName);
                var source = string.Join("/", path.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
                var sharing = document == master ? Workspace.SecondaryDocuments : new[] { document };
                var classes = sharing.SelectMany(d => d.SyncPoints).Select(syncPoint => Workspace.Constants.SyncPointsProperties[syncPoint]["class"].ToString()).Distinct();
                columns.Append($"<div class=\"column\" data-name=\"{WebUtility.HtmlEncode(document.Name)}\" data-src=\"{source}\" data-classes=\"{string.Join(" ", classes)}\">");
                columns.Append($"<h2>{WebUtility.HtmlEncode(document.ToString())}</h2><div class=\"content\"></div></div>\n");
            }
            return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n"
                + $"<title>{WebUtility.HtmlEncode(Workspace.SourceDirectory.Name)}</title>\n"
                + "<link rel=\"stylesheet\" href=\"dist/parallel_reader.css\">\n</head>\n"
                + $"<body{(Workspace.HighlightChanges ? " class=\"highlight\"" : "")}>\n<div class=\"columns\">\n{columns}</div>\n"
                + "<script src=\"dist/sync_points.js\"></script>\n</body>\n</html>\n";
        }
    }
}
