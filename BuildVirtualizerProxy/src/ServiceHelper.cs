/*
 * Opens and closes the one endpoint host for ReservationManager. Stop closes the host created by
 * the last Start, so Start must run first.
 */
using System.ServiceModel;

namespace BuildVirtualizerProxy
{
    public class ServiceHelper
    {
        private static ServiceHost m_Host;
        
        public static void Start()
        {
            m_Host = new ServiceHost(typeof(ReservationManager));
            m_Host.Open();
        }

        public static void Stop()
        {
            m_Host.Close();
        }

    }
}
