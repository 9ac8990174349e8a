using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.VirtualServer.Interop;
using Xunit;

// Both programs share this process, its proxy and its machines, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the proxy's WCF host and the virtualizer's remoting, once, as their services do.
    /// </summary>
    static class Hosts
    {
        static bool m_Started;

        public static void Start()
        {
            lock (typeof(Hosts))
            {
                if (!m_Started)
                {
                    // Mono reads applicationSettings only from the entry assembly's config, and a
                    // test domain has none, so the short timeouts are set here. InquiryTimeout is
                    // longer than the virtualizer's 5-second poll, so its reservations are kept.
                    BuildVirtualizerProxy.Properties.Settings.Default["InquiryTimeout"] = TimeSpan.FromSeconds(7);
                    BuildVirtualizerProxy.Properties.Settings.Default["PollPeriod"] = TimeSpan.FromSeconds(1);
                    // 127.0.0.2 is permitted but not served by the proxy; the tests play its agent.
                    BuildVirtualizer.Properties.Settings.Default["PermittedBuildMachines"] = new string[] { "BUILDSERVER1", "BUILDSERVER2", "127.0.0.2" };
                    BuildVirtualizer.Properties.Settings.Default["QueueTimeout"] = TimeSpan.FromSeconds(20);
                    BuildVirtualizer.Properties.Settings.Default["InlineTimeout"] = TimeSpan.FromSeconds(15);
                    BuildVirtualizerProxy.ServiceHelper.Start();
                    BuildVirtualizer.ServiceHelper.Run();
                    m_Started = true;
                }
            }
        }

        public static VMVMState State(string buildMachine)
        {
            return new VMVirtualServer().FindVirtualMachine(buildMachine).State;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
