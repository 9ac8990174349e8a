namespace BuildVirtualizer
{
    /// <summary>
    /// One build request in the dispatcher's queue. BuildUri stays null until the build has been
    /// started on the reserved machine.
    /// </summary>
    public class BuildQueueItem
    {
        public string TeamProject { get; set; }
        public string BuildType { get; set; }
        public string BuildMachine { get; set; }
        public string BuildUri { get; set; }
        public string Ticket { get; set; }
    }
}
