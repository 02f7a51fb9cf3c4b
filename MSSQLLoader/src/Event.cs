/*
 * Download event kinds, from file size calculation through start, stop, success and progress.
 */
namespace MSSQLLoader
{
	public enum Event
	{
		CalculationFileSizesStarted,
		FileSizesCalculationComplete,
		DeletingFilesAfterCancel,
		FileDownloadAttempting,
		FileDownloadStarted,
		FileDownloadStopped,
		FileDownloadSucceeded,
		ProgressChanged
	};
}
