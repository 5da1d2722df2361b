/*
 * Plain data class with two string properties, ExeFileURL and DbFileURL, and no logic.
 */
namespace AutoUpdater
{
    public class PosAutoUpdateDownloadURL
    {
        public string ExeFileURL { get; set; }

        public string DbFileURL { get; set; }
    }
}
