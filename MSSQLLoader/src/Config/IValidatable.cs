/*
 * Validity check that each config section implements; MsSqlConfig.IsValid calls it once per
 * section.
 */
using System.Xml.Serialization;

namespace MSSQLLoader.Config
{
    public interface IValidatable
    {
        bool IsValid();
    }
}
