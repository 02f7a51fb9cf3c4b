/*
 * Maps the installer section. The installer name and both license RTF file names are required.
 * DownloadDestinationFolder and UseAppdataFolder are optional and feed the download-folder choice
 * in Main.
 */
using System.Xml.Serialization;

namespace MSSQLLoader.Config
{
    [XmlRoot("InstallerOptions")]
    public class InstallerOptions : IValidatable
    {
        [XmlElement("InstallerName")]
        public string InstallerName { get; set; }
        [XmlElement("LicenseRtfFileNameDe")]
        public string LicenseRtfFileNameDe { get; set; }
        [XmlElement("LicenseRtfFileNameEn")]
        public string LicenseRtfFileNameEn { get; set; }
        [XmlElement("DownloadDestinationFolder")]
        public string DownloadDestinationFolder { get; set; }
        /// <summary>
        /// A missing element deserializes to false, so the config then never selects the appdata
        /// folder.
        /// </summary>
        [XmlElement("UseAppdataFolder")]
        public bool UseAppdataFolder { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(InstallerName) &&
                    !string.IsNullOrWhiteSpace(LicenseRtfFileNameDe) &&
                    !string.IsNullOrWhiteSpace(LicenseRtfFileNameEn);
        }
    }
}
