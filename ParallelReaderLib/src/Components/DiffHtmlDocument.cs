/*
 * Produces the HTML view of one document's diff. CreateAsync first awaits the owned
 * IndividualDiff, then transforms its SecondaryResult, reporting progress at 0.9 before the
 * transform and 1.0 after it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace ParallelReader.Lib.Components
{
    public class DiffHtmlDocument : HtmlDocumentBase
    {
        /// <summary>
        /// ComponentBase.Inputs reads this field by reflection under this exact name.
        /// </summary>
        internal Dictionary<string, ComponentBase> _inputs;
        public readonly IndividualDiff IndividualDiff;
        public async override Task CreateAsync(Action<CreateHtmlProgressInfo> progress, CancellationToken cancellationToken)
        {
            await this.IndividualDiff.CreateAsync(progress, cancellationToken);
            ReportProgress(progress, 0.9, "converting to HTML...");
            Transform(this.IndividualDiff.SecondaryResult);
            ReportProgress(progress, 1.0, "done");
        }

        public DiffHtmlDocument(WebApp webApp, MergedMasterXmlDiff masterDiff, Document document): base(webApp)
        {
            IndividualDiff = new IndividualDiff(this, masterDiff, document);
            // IndividualDiff must be created first because the path comes from its secondary
            // source; the file goes in that source's per-source directory and is named after the
            // workspace source directory plus ".diff.xml.html".
            Result = new FileInfo(Path.Combine(IndividualDiff.SecondaryXmlDocument.DocxSource.PerSourceDir.ToString(), WebApp.Workspace.SourceDirectory.Name + ".diff.xml.html"));
        }

        protected override string Name { get { return IndividualDiff.SecondaryXmlDocument.DocxSource.Name; } }

        public override string ToString()
        {
            return Name + ".diff.html";
        }

        public override string Key()
        {
            return ToString();
        }
    }
}
