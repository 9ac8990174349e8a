using System;
using System.Runtime.Remoting;

namespace BuildVirtualizer
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Registers the channels and the QueuingBuildAgent named in the program's config file, and
        /// returns; the remoting channels serve the build server's calls from then on.
        /// </summary>
        public static void Run()
        {
            RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false );
        }
    }
}
