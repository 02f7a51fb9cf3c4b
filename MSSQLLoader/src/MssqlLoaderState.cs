/*
 * Numbered stages of a loader run that progress events report, ending in Fail or Done.
 */
namespace MSSQLLoader
{
    public enum MssqlLoaderState
    {
        NotStarted = 0,
        Downloading = 1,
        Installing = 2,
        Uninstall = 3,
        Firewall = 4,
        CreateUserAndDatabase = 5,
        Fail = 6,
        Done = 7
    }
}
