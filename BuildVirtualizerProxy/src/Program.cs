/*
 * Entry point that runs the reservation endpoint as a Windows service, or, when the first argument
 * is /console in any letter case, in the foreground until ENTER is pressed.
 */
using System;
using System.ServiceProcess;

namespace BuildVirtualizerProxy
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].ToLower() == "/console")
            {
                ServiceHelper.Start();
                Console.WriteLine("Press ENTER to stop Build Virtualizer Proxy.");
                Console.ReadLine();
                ServiceHelper.Stop();
            }
            else
            {
                BuildVirtualizerProxyService service = new BuildVirtualizerProxyService();
                ServiceBase.Run(service);
            }
        }
    }
}
