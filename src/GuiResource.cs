/*
 * Holds fixed English texts as const strings, so readers and tests compare the very same values; a
 * test checks that a shown message equals MessageNoMonolithSimple.
 */
namespace DictionaryAdv.Languages
{
    /// <summary>
    /// Texts the readers show or report.
    /// </summary>
    public static class GuiResource
    {
        public const string MessageNoMonolithSimple = "This data set was recorded by a simple Monolith device and cannot be loaded.";
        public const string MessageGpuSystemError = "The GPU reconstruction failed.";
        public const string ErrorCode = "Error code";
        public const string DataLoading = "Loading data";
        public const string DataReconstruction = "Reconstructing data";
    }
}
