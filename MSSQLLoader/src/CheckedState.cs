/*
 * Three results that ControlMsSql.ControlIsMsSql yields when checking an instance.
 */
namespace MSSQLLoader
{
    public enum CheckedState
    {
        InstallAll,
        InstallInstace,
        InstallNone
    }
}
