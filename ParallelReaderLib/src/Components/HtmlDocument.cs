/*
 * Produces the HTML page of a document that is shown without its own comparison. The constructor
 * chooses its input once: the merged master diff when one is passed, else the document's plain
 * XmlDocument. Source, Result and CreateAsync all follow that choice. CreateAsync first builds
 * that input's XML file and then transforms it into HTML beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ParallelReader.Lib.Components
{
    /// <summary>
    /// The HTML of a document that is not compared: from the MergedMasterXmlDiff when one is given
    /// (the master's, when its comparison is necessary), else straight from its XmlDocument.
    /// </summary>
    public class HtmlDocument : HtmlDocumentBase
    {
        readonly Document _document;
        readonly XmlDocument _xmlDocument;
        readonly MergedMasterXmlDiff _mergedMasterXmlDiff;
        List<ComponentBase> _inputs;

        public HtmlDocument(WebApp webApp, Document document, MergedMasterXmlDiff mergedMasterXmlDiff = null) : base(webApp)
        {
            _document = document;
            _mergedMasterXmlDiff = mergedMasterXmlDiff;
            // The plain XmlDocument is fetched only when there is no merged diff; otherwise
            // _xmlDocument stays null and nothing below reads it.
            if (_mergedMasterXmlDiff == null)
            {
                _xmlDocument = WebApp.GetXmlDocument(document);
            }
            _inputs = new List<ComponentBase> { (ComponentBase)_mergedMasterXmlDiff ?? _xmlDocument };
            // The output sits next to its input with ".html" appended, e.g. Zdroj.xml gives
            // Zdroj.xml.html.
            Result = new FileInfo(Source.FullName + ".html");
        }

        FileInfo Source { get { return _mergedMasterXmlDiff != null ? _mergedMasterXmlDiff.Result : _xmlDocument.Result; } }

        public async override Task CreateAsync(Action<CreateHtmlProgressInfo> progress, CancellationToken cancellationToken)
        {
            ReportProgress(progress, 0.1, "converting to XML...");
            if (_mergedMasterXmlDiff != null)
            {
                await _mergedMasterXmlDiff.CreateAsync(cancellationToken);
            }
            else
            {
                await _xmlDocument.CreateAsync(cancellationToken);
            }
            ReportProgress(progress, 0.9, "converting to HTML...");
            Transform(Source);
            ReportProgress(progress, 1.0, "done");
        }

        protected override string Name { get { return _document.Name; } }

        public override string ToString()
        {
            return Name + ".html";
        }

        public override string Key()
        {
            return ToString();
        }
    }
}
