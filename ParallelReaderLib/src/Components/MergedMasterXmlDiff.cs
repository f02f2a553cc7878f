using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ParallelReader.Lib.Components
{
    /// <summary>
    /// Merges the master's side of every IndividualDiff into one XML with the identifiers of all
    /// secondaries.
    /// </summary>
    public class MergedMasterXmlDiff : ComponentBase
    {
        WebApp _webApp;
        public FileInfo Result;
        List<IndividualDiff> _inputs = new List<IndividualDiff>();
        string _outputs = "dummy";

        public MergedMasterXmlDiff(WebApp webApp)
        {
            _webApp = webApp;
            var workspace = _webApp.Workspace;
            Result = new FileInfo(Path.Combine(workspace.MasterDocument.PerSourceDir.FullName, workspace.SourceDirectory.Name + ".diff.xml"));
        }

        public void Add(IndividualDiff individualDiff)
        {
            _inputs.Add(individualDiff);
        }

        /// <summary>
        /// Expects every IndividualDiff to be created already.
        /// </summary>
        public async Task CreateAsync(CancellationToken cancellationToken)
        {
            var combiner = new DiffCombiner(_webApp, _inputs);
            await Task.Run(() =>
            {
                combiner.Merge();
                combiner.Write(Result);
            }, cancellationToken);
            Status = ComponentStatus.Initialized;
        }
    }
}
