/*
 * Carries one document's HTML build progress as a file name, a status text and a numeric value.
 */
namespace ParallelReader.Lib.Components
{
    public class CreateHtmlProgressInfo
    {
        public string FileName;
        public string Status;
        public double Value;
    }
}
