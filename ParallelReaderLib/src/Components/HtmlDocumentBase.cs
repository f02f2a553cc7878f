/*
 * Base for components that build one HTML file. Subclasses supply Key, Name and CreateAsync, and
 * set Result. Transform runs the web app's XSLT from an input file into Result, and ReportProgress
 * tags each step with Name. After BindOutputs, the WebApp is the only output, so
 * ComponentBase.Invalidate on a document also marks the WebApp outdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Xsl;
using System.Threading.Tasks;
using System.Threading;

namespace ParallelReader.Lib.Components
{
    public abstract class HtmlDocumentBase : ComponentBase
    {
        public FileInfo Result;
        /// <summary>
        /// Set only by BindOutputs; until then CheckOutputsAreBound and Invalidate fail on the null
        /// list.
        /// </summary>
        protected List<ComponentBase> _outputs; // webApp
        public WebApp WebApp;

        public abstract string Key();
        public abstract Task CreateAsync(Action<CreateHtmlProgressInfo> progress, CancellationToken cancellationToken);
        protected abstract string Name { get; }

        public void Transform(FileInfo input)
        {
            // Result must already be set, as DiffHtmlDocument's constructor does, since its path
            // is the transform's target.
            WebApp.Xslt.Xslt.Transform(input.ToString(), Result.ToString());
        }
    
        public void BindOutputs()
        {
            // Each call replaces the list, so binding twice still leaves exactly one output.
            this._outputs = new List<ComponentBase> { this.WebApp };
        }

        public HtmlDocumentBase(WebApp webApp)
        {
            this.WebApp = webApp;
        }
    
        /// <summary>
        /// Progress reporting is optional; a null callback is skipped.
        /// </summary>
        protected void ReportProgress(Action<CreateHtmlProgressInfo> progress, double value, string status)
        {
            if (progress == null)
            {
                return;
            }
            var args = new CreateHtmlProgressInfo
            {
                FileName = Name,
                Value = value,
                Status = status
            };
            progress(args);
        }
    }
}
