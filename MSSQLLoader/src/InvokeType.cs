/*
 * Three invoke kinds, each named after a raiser.
 */
namespace MSSQLLoader
{
    public enum InvokeType
    {
        EventRaiser,
        FileDownloadFailedRaiser,
        CalculatingFileNrRaiser
    }
}
