/*
 * Connects on first use to the Team Foundation Server named in settings, caches that connection in
 * a static field, and fetches typed services from it.
 */
using Microsoft.TeamFoundation.Client;

namespace BuildVirtualizer
{
    public static class TfsUtility
    {
        static TeamFoundationServer m_Server; 
        
        public static T GetService<T>()
        {
            if( null == m_Server )
                m_Server = TeamFoundationServerFactory.GetServer( Properties.Settings.Default.TeamFoundationServer );
            
            return (T)m_Server.GetService( typeof(T) );
        }
    }
}
