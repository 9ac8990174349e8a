/*
 * Status values returned to clients; Error means the ticket is unknown or already finished.
 */
namespace BuildVirtualizerProxy
{
    public enum ReservationStatus
    {
        Error = 0,
        Queued = 1,
        Ready = 2,
        Released = 3
    }
}
