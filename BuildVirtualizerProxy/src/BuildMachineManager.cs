/*
 * Queues build-machine reservations from remote callers and serves them one at a time on a single
 * background thread. Reserve enqueues a ticket. Inquire acts as a heartbeat: it refreshes the
 * ticket's last-inquiry time and reports its status. Release marks a ticket finished. The worker
 * dequeues a reservation, saves every configured virtual machine, restores the requested one and
 * marks it Ready, then polls until the ticket is released, stops being polled or passes its
 * deadline, and finally saves all machines again. The public methods and the worker share the
 * queue and the current reservation under the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

using BuildVirtualizerProxy.Properties;

namespace BuildVirtualizerProxy
{
    /// <summary>
    /// Holds one client's request, which is read and written both by the worker thread and by the
    /// remote-call methods of BuildMachineManager. LastInquiry starts at creation time, so a ticket
    /// that is never polled still times out. Status starts as Queued, and ReleaseByDate keeps its
    /// default value until the worker has started the machine.
    /// </summary>
    public class Reservation
    {
        string m_Ticket;
        string m_BuildMachine;
        DateTime m_LastInquiry = DateTime.Now;
        DateTime m_ReleaseByDate;
        ReservationStatus m_Status = ReservationStatus.Queued;

        public string Ticket
        {
            get { return m_Ticket; }
            set { m_Ticket = value; }
        }

        public string BuildMachine
        {
            get { return m_BuildMachine; }
            set { m_BuildMachine = value; }
        }

        public DateTime LastInquiry
        {
            get { return m_LastInquiry; }
            set { m_LastInquiry = value; }
        }

        public DateTime ReleaseByDate
        {
            get { return m_ReleaseByDate; }
            set { m_ReleaseByDate = value; }
        }

        public ReservationStatus Status
        {
            get { return m_Status; }
            set { m_Status = value; }
        }
    }

    /// <summary>
    /// Owns the queue and the one reservation being served. Only one build machine is lent out at a
    /// time, because the worker finishes a reservation before it dequeues the next.
    /// </summary>
    public class BuildMachineManager
    {
        /// <summary>
        /// Singleton created lazily and started by the Current getter.
        /// </summary>
        static BuildMachineManager m_Current;
        /// <summary>
        /// Uses the same switch name as VirtualServerInterop; its configured level decides which of
        /// the trace calls below actually write.
        /// </summary>
        static TraceSwitch m_TraceSwitch = new TraceSwitch("General", String.Empty);
        Queue<Reservation> m_Queue = new Queue<Reservation>();
        /// <summary>
        /// Null while the worker is idle. It is set and cleared under lock(this), the same lock the
        /// Synchronized instance methods take, so Inquire and Release can still find a reservation
        /// after it has left the queue.
        /// </summary>
        Reservation m_CurrentReservation;
        /// <summary>
        /// Non-null from Start until Stop, and used to reject a second Start.
        /// </summary>
        Thread m_WorkerThread;

        /// <summary>
        /// Synchronized on a static getter locks on the type, so concurrent first calls from
        /// several remote requests create and start only one manager.
        /// </summary>
        public static BuildMachineManager Current
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (m_Current == null)
                {
                    m_Current = new BuildMachineManager();
                    m_Current.Start();
                }
                return m_Current;
            }
        }

        /// <summary>
        /// Loops forever on the background thread: when the queue is non-empty it takes the head
        /// and serves it to completion, otherwise it sleeps one second and checks again. Any
        /// exception from serving, such as an unknown machine name or a failed restore, is traced
        /// and the reservation is dropped. The finally block clears the current reservation either
        /// way, and after that Inquire returns Error for that ticket.
        /// </summary>
        private void Worker()
        {
            while (true)
            {
                if (m_Queue.Count > 0)
                {
                    try
                    {
                        lock (this)
                        {
                            // Dequeue and assignment happen in one locked step, so a concurrent
                            // Inquire finds the ticket either in the queue or as the current
                            // reservation.
                            m_CurrentReservation = m_Queue.Dequeue();
                        }
                        ProcessReservation(m_CurrentReservation);
                    }
                    catch (Exception error)
                    {
                        if (m_TraceSwitch.TraceError)
                        {
                            Trace.TraceError("Failed to process reservation cleanly the exception was:\n{0}", error);
                        }
                    }
                    finally
                    {
                        lock (this)
                        {
                            m_CurrentReservation = null;
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Serves one reservation from start to end and returns only when it is finished. The
        /// worker is blocked for the whole lease, so later tickets stay Queued in the meantime.
        /// </summary>
        private void ProcessReservation(Reservation reservation)
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Processing reservation.\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                    reservation.Ticket, reservation.LastInquiry, reservation.ReleaseByDate, reservation.Status, reservation.BuildMachine);
            }

            // A ticket released while it waited in the queue is dropped without restoring its machine.
            if (reservation.Status == ReservationStatus.Released)
            {
                return;
            }

            //Check to see if this reservation has already been orphaned (in testing, someone can queue up several reservations and then stop polling, when they
            // reach the head of the queue they should timeout and we should use that opportunity to log this rather than crashing the build machine).
            if (HasReachedInquiryTimedOut(reservation))
            {
                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceWarning("Reservation was orphaned in the queue.\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                        reservation.Ticket, reservation.LastInquiry, reservation.ReleaseByDate, reservation.Status, reservation.BuildMachine);
                }
                return;
            }

            // Saves every configured machine before the requested one is restored, so a machine
            // left running by an earlier lease is not running beside the new one. The false
            // argument makes finding a running machine a warning.
            EnsureCleanState(false);

            // Validation runs after the clean-up, so even a request for an unknown machine leaves
            // all machines saved before it throws.
            EnsureValidBuildServer(reservation);

            StartBuildMachine(reservation.BuildMachine);

            // The lease starts when the restore finishes. With the default ReservationTimeout of
            // five minutes, a machine that becomes ready at t expires at t plus 5:00.
            reservation.ReleaseByDate = DateTime.Now + Settings.Default.ReservationTimeout;
            // From here on Inquire returns Ready, which tells the client the machine is up, unless
            // the client released it while it was being started.
            lock (this)
            {
                // The check and the write run under the same lock Release holds, so a release that
                // arrives during startup is not overwritten by Ready.
                if (reservation.Status != ReservationStatus.Released)
                {
                    reservation.Status = ReservationStatus.Ready;
                }
            }

            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Reservation status updated.\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                    reservation.Ticket, reservation.LastInquiry, reservation.ReleaseByDate, reservation.Status, reservation.BuildMachine);
            }

            // Heartbeat loop. Every PollPeriod it ends the lease if the client released it,
            // stopped inquiring for longer than InquiryTimeout, or passed ReleaseByDate. With the
            // defaults, a client must poll at least every 15 seconds, gets at most five minutes,
            // and is checked every 5 seconds.
            while (true)
            {
                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Checking for reservation inquiry (heartbeat).\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                        reservation.Ticket, reservation.LastInquiry, reservation.ReleaseByDate, reservation.Status, reservation.BuildMachine);
                }

                // When called from Worker, m_CurrentReservation is the same object as reservation;
                // Release writes its Status from another thread.
                if (m_CurrentReservation.Status == ReservationStatus.Released ||
                    HasReachedInquiryTimedOut(reservation) ||
                    HasReachedReservationTimedOut(reservation))
                {
                    // Passing true marks the machines as expected to be running, so saving the
                    // leased machine is not traced as a warning.
                    EnsureCleanState(true);
                    break;
                }

                Thread.Sleep(Settings.Default.PollPeriod);
            }
        }

        private void StartBuildMachine(string buildMachine)
        {
            VirtualServerInterop.RestoreBuildMachine(buildMachine);
        }

        /// <summary>
        /// Throws unless the requested name matches one of the configured BuildMachines, ignoring
        /// case; for example 'buildserver1' matches BUILDSERVER1. Worker catches and traces the
        /// exception.
        /// </summary>
        private void EnsureValidBuildServer(Reservation reservation)
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Checking requested build machine is valid.\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                    reservation.Ticket, reservation.LastInquiry, reservation.ReleaseByDate, reservation.Status, reservation.BuildMachine);
            }

            bool isValidBuildMachine = Array.Exists(Settings.Default.BuildMachines,
                delegate(string item) { return (item.ToLower() == reservation.BuildMachine.ToLower()); });
            if (!isValidBuildMachine)
            {
                throw new Exception("Reservation for this build machine cannot be serviced by this proxy.");
            }
        }

        /// <summary>
        /// The comparison is strict: with an InquiryTimeout of 15 seconds, a last inquiry 15
        /// seconds ago still counts as alive, while one 16 seconds ago has timed out.
        /// </summary>
        private bool HasReachedInquiryTimedOut(Reservation reservation)
        {
            TimeSpan timeSinceLastInquiry = DateTime.Now - reservation.LastInquiry;
            if (timeSinceLastInquiry > Settings.Default.InquiryTimeout)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Meaningful only after ProcessReservation has set ReleaseByDate. Before that the field
        /// holds DateTime.MinValue, and this check would report a timeout.
        /// </summary>
        private bool HasReachedReservationTimedOut(Reservation reservation)
        {
            if (DateTime.Now > reservation.ReleaseByDate)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves and rolls back every configured machine, not just the reserved one; the flag only
        /// decides whether finding a machine not saved is traced as a warning. It reads
        /// m_CurrentReservation for tracing and is called only while a reservation is being served.
        /// If saving one machine throws, the later machines in the list are left as they are and
        /// the reservation ends through Worker's catch.
        /// </summary>
        private void EnsureCleanState(bool shouldBeRunning)
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Ensuring clean state.\nTicket = '{0}'\nLast Inquiry = '{1}'\nRelease By Date = '{2}'\nReservation Status = '{3}'\nBuild Machine = '{4}'",
                    m_CurrentReservation.Ticket, m_CurrentReservation.LastInquiry, m_CurrentReservation.ReleaseByDate, m_CurrentReservation.Status, m_CurrentReservation.BuildMachine);
            }

            // Clean up any builds that are still running.
            foreach (string buildMachine in Settings.Default.BuildMachines)
            {
                VirtualServerInterop.SaveBuildMachine(buildMachine, shouldBeRunning);
                RollbackDifferencingDisk(buildMachine);
            }
        }

        private void RollbackDifferencingDisk(string buildMachine)
        {
            if (m_TraceSwitch.TraceWarning)
            {
                Trace.TraceWarning("Differencing disk rollback has not been implemented.");
            }
        }

        /// <summary>
        /// Throws on a second call. The worker is a background thread, so it does not keep the
        /// process alive after the service or console host ends.
        /// </summary>
        public void Start()
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Starting build machine manager.");
            }
            
            if (m_WorkerThread != null)
            {
                throw new Exception("The manager has already been started.");
            }

            m_WorkerThread = new Thread(new ThreadStart(Worker));
            m_WorkerThread.IsBackground = true;
            m_WorkerThread.Start();
        }

        /// <summary>
        /// Aborts the worker wherever it is, even during a lease, and clears the field so Start can
        /// be called again. Throws if the manager was not started.
        /// </summary>
        public void Stop()
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Stopping build machine manager.");
            }
            
            if (m_WorkerThread == null)
            {
                throw new Exception("The manager was not started.");
            }
            m_WorkerThread.Abort();
            m_WorkerThread = null;
        }

        /// <summary>
        /// Synchronized locks on this instance, the same object the worker locks, so an enqueue
        /// cannot overlap a dequeue.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string Reserve(string buildServer)
        {
            // Returns at once with a fresh GUID ticket. The machine name is not checked until the
            // worker reaches this reservation.
            Reservation reservation = new Reservation();
            reservation.Ticket = Guid.NewGuid().ToString();
            reservation.BuildMachine = buildServer;

            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Granting reservation.\nQueue Length = '{0}'\nTicket = '{1}'\nBuild Machine = '{2}'",
                    m_Queue.Count, reservation.Ticket, reservation.BuildMachine);
            }

            m_Queue.Enqueue(reservation);

            return reservation.Ticket;
        }

        /// <summary>
        /// Serves as the client's heartbeat: finding the ticket refreshes LastInquiry, which keeps
        /// both queued and active reservations from timing out. It searches the queue first, then
        /// the current reservation. Any other ticket gets Error, including one whose lease has
        /// already ended.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ReservationStatus Inquire(string ticket)
        {
            foreach (Reservation reservation in m_Queue)
            {
                if (reservation.Ticket == ticket)
                {
                    if (m_TraceSwitch.TraceInfo)
                    {
                        Trace.TraceInformation("Received inquiry. Issued ticket is still in queue.\nQueue Length = '{0}'\nTicket = '{1}'\nBuild Machine = '{2}'",
                            m_Queue.Count, reservation.Ticket, reservation.BuildMachine);
                    }
                    reservation.LastInquiry = DateTime.Now;
                    return reservation.Status;
                }
            }

            if (m_CurrentReservation != null && m_CurrentReservation.Ticket == ticket)
            {
                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Received inquiry. Issued ticket is now being processed.\nQueue Length = '{0}'\nTicket = '{1}'\nBuild Machine = '{2}'",
                        m_Queue.Count, m_CurrentReservation.Ticket, m_CurrentReservation.BuildMachine);
                }
                m_CurrentReservation.LastInquiry = DateTime.Now;
                return m_CurrentReservation.Status;
            }

            if (m_TraceSwitch.TraceError)
            {
                Trace.TraceError("Issued ticket is no longer in queue (or never was).\nQueue Length = '{0}'\nTicket = '{1}'",
                    m_Queue.Count, ticket);
            }

            // Not in the queue either, so return an error.
            return ReservationStatus.Error;
        }

        /// <summary>
        /// Marks the ticket Released wherever it is found. The worker later skips a queued ticket.
        /// The active ticket ends the heartbeat loop within one PollPeriod, after which all
        /// machines are saved. An unknown ticket is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Release(string ticket)
        {
            if (m_TraceSwitch.TraceInfo)
            {
                Trace.TraceInformation("Releasing reservation.\nQueue Length = '{0}'\nTicket = '{1}'",
                    m_Queue.Count, ticket);
            }
            
            foreach (Reservation reservation in m_Queue)
            {
                if (reservation.Ticket == ticket)
                {
                    reservation.LastInquiry = DateTime.Now;
                    reservation.Status = ReservationStatus.Released;
                    return;
                }
            }

            if (m_CurrentReservation != null && m_CurrentReservation.Ticket == ticket)
            {
                m_CurrentReservation.LastInquiry = DateTime.Now;
                m_CurrentReservation.Status = ReservationStatus.Released;
            }
        }
    }
}
