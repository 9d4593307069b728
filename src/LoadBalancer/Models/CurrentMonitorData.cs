using LoadTracker.Models;

namespace LoadBalancer.Models
{
    /// <summary>
    /// One server's row for a scoring pass and for the GETDATA snapshot. The track data is null
    /// until the first poll.
    /// </summary>
    public class CurrentMonitorData
    {
        public CurrentMonitorData(SrvConnectionInfo connection, TrackData? trackData)
        {
            Connection = connection;
            CPUUsedPercent = trackData?.CPUUsedPercent ?? 0;
            TotalMemory = trackData?.TotalMemory ?? 0;
            AvailableMemory = trackData?.AvailableMemory ?? 0;
            ReferenceCount = trackData?.ReferenceCount ?? 0;
            ResponseTime = trackData?.ResponseTime ?? 0;
            WelletecAppMemorySize = trackData?.WelletecAppMemorySize ?? 0;
            IsOn = trackData != null && string.IsNullOrEmpty(trackData.ErrorMessage);
            IsAppAnswer = trackData?.IsAnswer ?? false;
        }

        public SrvConnectionInfo Connection { get; }
        public float CPUUsedPercent { get; }
        public long TotalMemory { get; }
        public long AvailableMemory { get; }
        public uint ReferenceCount { get; }
        public uint ResponseTime { get; }
        public long WelletecAppMemorySize { get; }

        /// <summary>
        /// The tracker gave data with no error message.
        /// </summary>
        public bool IsOn { get; }

        public bool Enabled => Connection.Enabled;
        public bool IsAppAnswer { get; }
        public float LoadValue { get; set; }
    }
}
