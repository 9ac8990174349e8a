/*
 * Tests the proxy's reservations through its WCF client. A test reserves build machines, polls
 * Inquire for the status of its tickets, and reads the stub machines' saved or running state
 * through Hosts. The timings depend on Hosts.Start, which sets a 7-second InquiryTimeout and a
 * 1-second PollPeriod, so unpolled tickets and unpolled ready machines are taken back within
 * seconds. The tests share one proxy and one machine table, so a test waits until its machines are
 * saved again or its tickets have ended.
 */
using System.Threading;
using BuildVirtualizer.ReservationManager;
using Microsoft.VirtualServer.Interop;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Talks to the proxy through its configured WCF endpoint with the virtualizer's client.
    /// </summary>
    public class ProxyTests
    {
        ReservationManagerClient m_Client = new ReservationManagerClient();

        public ProxyTests()
        {
            Hosts.Start();
        }

        /// <summary>
        /// Waits up to 30 seconds for Ready. Polling about every 100 ms also keeps the ticket
        /// inquired well inside the 7-second InquiryTimeout.
        /// </summary>
        string ReserveReady(string buildMachine)
        {
            string ticket = m_Client.Reserve(buildMachine);
            Assert.True(Hosts.WaitUntil(() => m_Client.Inquire(ticket) == ReservationStatus.Ready, 30));
            return ticket;
        }

        /// <summary>
        /// The assertion inside the condition fails the test as soon as Ready is seen. Otherwise
        /// the wait succeeds once the ticket reads Error.
        /// </summary>
        void EndsInErrorWithoutReady(string ticket)
        {
            Assert.True(Hosts.WaitUntil(() =>
            {
                ReservationStatus status = m_Client.Inquire(ticket);
                Assert.NotEqual(ReservationStatus.Ready, status);
                return status == ReservationStatus.Error;
            }, 30));
        }

        [Fact]
        public void ReservationIsQueuedThenReadyUntilReleased()
        {
            // A ticket the proxy never issued reads Error.
            Assert.Equal(ReservationStatus.Error, m_Client.Inquire("no such ticket"));
            string holder = ReserveReady("BUILDSERVER2");
            // BUILDSERVER1 is free, yet this ticket stays Queued behind the holder of
            // BUILDSERVER2. This shows that the proxy grants one reservation at a time across all
            // machines.
            string ticket = m_Client.Reserve("BUILDSERVER1");
            string dropped = m_Client.Reserve("BUILDSERVER2");
            Assert.Equal(ReservationStatus.Queued, m_Client.Inquire(ticket));
            m_Client.Release(dropped);

            m_Client.Release(holder);
            Assert.True(Hosts.WaitUntil(() => m_Client.Inquire(ticket) == ReservationStatus.Ready, 10));
            // After the holder's release, the dropped ticket is skipped and the next queued ticket
            // is granted. BUILDSERVER1 runs, and BUILDSERVER2 has been saved again.
            Assert.Equal(VMVMState.VMVMState_Running, Hosts.State("BUILDSERVER1"));
            Assert.Equal(VMVMState.VMVMState_Saved, Hosts.State("BUILDSERVER2"));

            m_Client.Release(ticket);
            // A released ready ticket ends as Error, and its machine is saved.
            Assert.True(Hosts.WaitUntil(() => m_Client.Inquire(ticket) == ReservationStatus.Error, 10));
            Assert.Equal(VMVMState.VMVMState_Saved, Hosts.State("BUILDSERVER1"));

            // Released while queued, so it is dropped and its machine never restored.
            EndsInErrorWithoutReady(dropped);
            Assert.Equal(VMVMState.VMVMState_Saved, Hosts.State("BUILDSERVER2"));
        }

        [Fact]
        public void MachineNotServedIsNeverRestored()
        {
            string ticket = m_Client.Reserve("NOSUCHMACHINE");
            EndsInErrorWithoutReady(ticket);
            Assert.Equal(VMVMState.VMVMState_Saved, Hosts.State("NOSUCHMACHINE"));
        }

        [Fact]
        public void TicketNotPolledInTheQueueIsDropped()
        {
            string holder = ReserveReady("BUILDSERVER2");
            string orphan = m_Client.Reserve("BUILDSERVER1");
            // Only the holder is polled, past the 7-second InquiryTimeout.
            Assert.False(Hosts.WaitUntil(() => m_Client.Inquire(holder) != ReservationStatus.Ready, 9));

            m_Client.Release(holder);
            Assert.True(Hosts.WaitUntil(() => m_Client.Inquire(holder) == ReservationStatus.Error, 10));
            // Gives the 1-second poll time to act on the queue before the test checks that the
            // orphan's machine was never restored.
            Thread.Sleep(1000);
            Assert.Equal(VMVMState.VMVMState_Saved, Hosts.State("BUILDSERVER1"));
            Assert.Equal(ReservationStatus.Error, m_Client.Inquire(orphan));
        }

        [Fact]
        public void ReadyMachineNotPolledIsTakenBack()
        {
            ReserveReady("BUILDSERVER1");
            Assert.Equal(VMVMState.VMVMState_Running, Hosts.State("BUILDSERVER1"));
            // No Inquire follows Ready, so after the 7-second InquiryTimeout the proxy saves the
            // machine. The 15 seconds allow for that and for the poll.
            Assert.True(Hosts.WaitUntil(() => Hosts.State("BUILDSERVER1") == VMVMState.VMVMState_Saved, 15));
        }
    }
}
