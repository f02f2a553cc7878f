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
        public readonly Document Document;
        public readonly XmlDocument XmlDocument;
        public readonly MergedMasterXmlDiff MergedMasterXmlDiff;
        List<ComponentBase> _inputs;

        public HtmlDocument(WebApp webApp, Document document, MergedMasterXmlDiff mergedMasterXmlDiff = null) : base(webApp)
        {
            Document = document;
            MergedMasterXmlDiff = mergedMasterXmlDiff;
            if (MergedMasterXmlDiff == null)
            {
                XmlDocument = WebApp.GetXmlDocument(document);
            }
            _inputs = new List<ComponentBase> { (ComponentBase)MergedMasterXmlDiff ?? XmlDocument };
            Result = new FileInfo(Source.FullName + ".html");
        }

        FileInfo Source { get { return MergedMasterXmlDiff != null ? MergedMasterXmlDiff.Result : XmlDocument.Result; } }

        public async override Task CreateAsync(Action<CreateHtmlProgressInfo> progress, CancellationToken cancellationToken)
        {
            ReportProgress(progress, 0.1, "converting to XML...");
            if (MergedMasterXmlDiff != null)
            {
                await MergedMasterXmlDiff.CreateAsync(cancellationToken);
            }
            else
            {
                await XmlDocument.CreateAsync(cancellationToken);
            }
            ReportProgress(progress, 0.9, "converting to HTML...");
            Transform(Source);
            ReportProgress(progress, 1.0, "done");
        }

        protected override string Name { get { return Document.Name; } }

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
