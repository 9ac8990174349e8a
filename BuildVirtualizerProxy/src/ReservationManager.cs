/*
 * Defines the remote contract for the three reservation operations, plus a service class that
 * forwards each call to the process-wide BuildMachineManager singleton.
 */
using System.ServiceModel;

namespace BuildVirtualizerProxy
{
    [ServiceContract(Name = "ReservationManager")]
    public interface IReservationManager
    {
        [OperationContract]
        string Reserve(string buildMachine);
        [OperationContract]
        ReservationStatus Inquire(string ticket);
        [OperationContract]
        void Release(string ticket);
    }

    /// <summary>
    /// Holds no state, so however the host creates instances, every call reaches the same queue
    /// through BuildMachineManager.Current, and the first call of any kind starts the worker.
    /// </summary>
    public class ReservationManager : IReservationManager
    {
        #region IReservationManager Members

        public string Reserve(string buildMachine)
        {
            return BuildMachineManager.Current.Reserve(buildMachine);
        }

        public ReservationStatus Inquire(string ticket)
        {
            return BuildMachineManager.Current.Inquire(ticket);
        }

        public void Release(string ticket)
        {
            BuildMachineManager.Current.Release(ticket);
        }

        #endregion
    }
}
