/*
 * Outcome codes with fixed values; Program returns them cast to int as the exit code, with 0
 * meaning success.
 */
namespace MSSQLLoader
{
    public enum FailState
    {
        InstallationComplete = 0,
        DownloadFailed = 1,
        InstallationFailed = 2,
        CreateDatabaseFailed = 3,
        CreateUserFailed = 4,
        WrongParameter = 5,
        UninstallationFailed = 6,
        RestartNeeded = 7,
        NetFx3ActivationNeeded = 8
    }
}
