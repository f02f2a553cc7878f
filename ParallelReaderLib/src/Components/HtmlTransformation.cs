/*
 * Loads the XSLT stylesheet at inputs/style_to_class_v2.xslt, under the workspace base directory,
 * into a compiled transform. The constructor only fixes the path, and Xslt stays null until
 * LoadAsync is called.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;

namespace ParallelReader.Lib.Components
{
    public class HtmlTransformation
    {
        public Workspace Workspace;
        public FileInfo XsltFile;
        public XslCompiledTransform Xslt;

        public HtmlTransformation(Workspace workspace)
        {
            Workspace = workspace;
            XsltFile = new FileInfo(Path.Combine(Workspace.BaseDirectory, "inputs", "style_to_class_v2.xslt"));
        }

        public async Task LoadAsync()
        {
            Xslt = new XslCompiledTransform();
            // DtdProcessing.Parse lets the stylesheet contain a DTD, which the default reader
            // setting rejects.
            var xsltReaderSettings = new XmlReaderSettings()
            {
                DtdProcessing = DtdProcessing.Parse,
                Async = true
            };
            // XslCompiledTransform.Load is synchronous, so it runs on the thread pool instead of
            // blocking the awaiting caller.
            await Task.Run(() => Load(xsltReaderSettings));
        }

        private void Load(XmlReaderSettings xsltReaderSettings)
        {
            using (var xsltReader = new StreamReader(XsltFile.FullName))
            {
                var xslt = XmlReader.Create(xsltReader, xsltReaderSettings);
                Xslt.Load(xslt);
            }
        }
    }
}
