namespace AutoUpdater
{
    /// <summary>
    /// Envelope of the download-URL reply; only data.list is read, and it must be present or
    /// decoding throws.
    /// </summary>
    public class APIResoponse
    {
        public APIResoponseData data { get; set; }
    }

    public class APIResoponseData
    {
        // base64 of the gzip of the PosAutoUpdateDownloadURL JSON
        public string list { get; set; }
    }
}
