/*
 * Turns the XML text into an MsSqlConfig.
 */
using System.Xml.Serialization;
using System.IO;

namespace MSSQLLoader.Config
{
    public static class MsSqlLoaderConfigParser
    {
        public static MsSqlConfig ParseConfigFile(string pConfigFileContent)
        {
            // Malformed XML makes Deserialize throw InvalidOperationException, which is swallowed
            // below, so the caller gets this empty config whose sections are all null and whose
            // IsValid is false.
            MsSqlConfig config = new MsSqlConfig();
            XmlSerializer deserializer = new XmlSerializer(typeof (MsSqlConfig));
            try
            {
                using (StringReader sr = new StringReader(pConfigFileContent))
                {
                    config = deserializer.Deserialize(sr) as MsSqlConfig;
                }
            }
            catch (System.InvalidOperationException)
            {
            }
            return config;
        }
    }
}
