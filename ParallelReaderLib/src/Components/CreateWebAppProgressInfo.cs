/*
 * Tracks web-app build progress as a stage text, starting at "0 %", and an initially empty map of
 * per-document HTML progress.
 */
using System.Collections.Generic;

namespace ParallelReader.Lib.Components
{
    public class CreateWebAppProgressInfo
    {
        public string Stage;
        public Dictionary<string, CreateHtmlProgressInfo> DocumentStatus;

        public CreateWebAppProgressInfo()
        {
            Stage = "0 %";
            DocumentStatus = new Dictionary<string, CreateHtmlProgressInfo>();
        }
    }
}
