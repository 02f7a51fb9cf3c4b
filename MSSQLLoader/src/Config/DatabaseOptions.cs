/*
 * Maps the database section of the installer XML onto five strings. Only the instance name is
 * required. The other four may be missing, and when database, user or user password is empty,
 * Install picks the shorter MsSqlLoader constructor.
 */
using System.Xml.Serialization;

namespace MSSQLLoader.Config
{
   [XmlRoot("DatabaseOptions")]
    public class DatabaseOptions : IValidatable
    {
	    [XmlElement("DatabaseInstanceName")]
	    public string DatabaseInstanceName { get; set; }

	    [XmlElement("DatabaseSaPassword")]
        public string DatabaseSaPassword { get; set; }

	    [XmlElement("DatabaseName")]
	    public string DatabaseName { get; set; }

	    [XmlElement("DatabaseUserName")]
	    public string DatabaseUserName { get; set; }

	    [XmlElement("DatabaseUserPassword")]
        public string DatabaseUserPassword { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(DatabaseInstanceName);
        }
    }
}
