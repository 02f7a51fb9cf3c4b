/*
 * Root of the installer XML, element MSSQLInstallerOptions, holding three sections. IsValid is a
 * property rather than an IValidatable implementation, and it is false when any section is missing
 * (null after deserializing) or fails its own check.
 */
using System.Xml.Serialization;

namespace MSSQLLoader.Config
{
   [XmlRoot("MSSQLInstallerOptions", IsNullable = false)]
    public class MsSqlConfig
    {
        [XmlElement("InstallerOptions")]
        public InstallerOptions InstallerOptions { get; set; }

        [XmlElement("DownloadUrls")]
        public DownloadUrls DownloadUrls { get; set; }

        [XmlElement("DatabaseOptions")]
        public DatabaseOptions DatabaseOptions { get; set; }

        public bool IsValid
        {
            get{
                return this.InstallerOptions != null && this.InstallerOptions.IsValid() &&
                    this.DownloadUrls != null && this.DownloadUrls.IsValid() &&
                    this.DatabaseOptions != null && this.DatabaseOptions.IsValid();
            }
        }
    }
}
