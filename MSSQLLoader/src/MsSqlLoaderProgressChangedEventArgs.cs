using System.ComponentModel;

namespace MSSQLLoader
{
    /// <summary>
    /// A stage of the loader, or the progress of the download with its sizes in MB, its speed in
    /// KB/s and the seconds left.
    /// </summary>
    public class MsSqlLoaderProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState pState)
            : base(0, null)
        {
            State = pState;
        }

        public MsSqlLoaderProgressChangedEventArgs(int pProgressPercentage, double pTotalMb, double pReceivedMb, double pSpeed, double pDuration)
            : base(pProgressPercentage, null)
        {
            State = MssqlLoaderState.Downloading;
            TotalMb = pTotalMb;
            ReceivedMb = pReceivedMb;
            Speed = pSpeed;
            Duration = pDuration;
        }

        public MssqlLoaderState State { get; private set; }

        public double TotalMb { get; private set; }

        public double ReceivedMb { get; private set; }

        public double Speed { get; private set; }

        public double Duration { get; private set; }
    }
}
