using System;
using System.ServiceProcess;

namespace BuildVirtualizer
{
    public class Program
    {
        public static void Main( string[] args )
        {
            // "/console", in any case, serves the build agent in the foreground until ENTER instead
            // of as a Windows service.
            if( args.Length > 0 && args[0].ToLower() == "/console" )
            {
                ServiceHelper.Run();
                Console.WriteLine( "Press ENTER to stop Build Virtualizer." );
                Console.ReadLine();
            }
            else
            {
                ServiceBase.Run( new BuildVirtualizerService() );
            }
        }
    }
}
