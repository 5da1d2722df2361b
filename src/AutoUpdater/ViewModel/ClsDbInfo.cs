/*
 * Mirrors the fields of ClsFileInfo and adds exeId: id, path, type, name, version, creator and
 * updater ids, and an active flag.
 */
using System.Xml.Serialization;

namespace AutoUpdater.ViewModel
{
    public class ClsDbInfo
    {
        public long id { get; set; }
        public string filepath { get; set; }

        public string fileType { get; set; }

        public string filename { get; set; }

        public string version { get; set; }

        public int? createdBy { get; set; }

        public int? updateBy { get; set; }

        public bool isActive { get; set; }

        public long exeId { get; set; }
    }
}
