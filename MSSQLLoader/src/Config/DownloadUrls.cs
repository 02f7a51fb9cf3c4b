/*
 * Holds the four setup download URLs for 32- and 64-bit in German and English. With no XmlElement
 * attributes, each element is named after its property, and all four must be non-blank to be
 * valid.
 */
using System.Xml.Serialization;

namespace MSSQLLoader.Config
{
    [XmlRoot("DownloadUrls")]
    public class DownloadUrls : IValidatable
    {
        public string X86De { get; set; }

        public string X64De { get; set; }

        public string X86En { get; set; }

        public string X64En { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(X86De) &&
                !string.IsNullOrWhiteSpace(X64De) &&
                !string.IsNullOrWhiteSpace(X86En) &&
                !string.IsNullOrWhiteSpace(X64En);
        }
    }

}
