/*
 * Runs queued build requests one at a time on a single background thread, which Current starts on
 * first access. QueueBuild picks a build machine from a per-project mapping file in version
 * control, falling back to a configured default, and appends the request to a locked queue. The
 * worker dequeues each item, marks unfinished server builds as stopped, reserves the machine,
 * waits for the reservation to be ready, starts the build, polls until it finishes and releases
 * the reservation. StopBuild reads the item in progress to forward stop requests to that machine's
 * build agent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.Build.Proxy;
using Microsoft.TeamFoundation.Server;
using BuildVirtualizer.ReservationManager;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;

namespace BuildVirtualizer
{
    /// <summary>
    /// The BuildVirtualizerDispatcher is a singleton that processes build
    /// queue items. Client applications should call QueueBuild() on the Current instance to queue
    /// build requests. The dispatcher thread then dequeues items from the queue, reserves
    /// a build machine, waits for that machine to be ready, and then finally kicks off
    /// the requested build. It then waits for the build to complete before moving on to the
    /// next queue item.
    /// </summary>
    public class BuildVirtualizerDispatcher
    {
        /// <summary>
        /// Holds requests that are waiting for the worker thread, in the order they arrived.
        /// QueueBuild callers and the worker lock it.
        /// </summary>
        Queue<BuildQueueItem> m_Queue = new Queue<BuildQueueItem>();
        /// <summary>
        /// One client serves every Reserve, Inquire and Release call; in this class those calls are
        /// made only while the worker processes an item.
        /// </summary>
        ReservationManagerClient m_ReservationManager = new ReservationManagerClient();
        
        /// <summary>
        /// Created on first read of Current, which one thread at a time may do.
        /// </summary>
        private static BuildVirtualizerDispatcher m_Current;
        /// <summary>
        /// Its level comes from the configuration switch named General; QueuingBuildAgent declares
        /// a switch with the same name, so one setting controls both.
        /// </summary>
        private static TraceSwitch m_TraceSwitch = new TraceSwitch("General", String.Empty);
        
        public BuildVirtualizerDispatcher()
        {
        }
        
        /// <summary>
        /// The first read constructs the instance and starts its worker, and later reads return
        /// that same instance. After Stop, reading Current does not start a new worker.
        /// </summary>
        public static BuildVirtualizerDispatcher Current
        {
            // Synchronized on a static member locks on the type, so concurrent first reads cannot
            // create two dispatchers.
            [MethodImpl( MethodImplOptions.Synchronized )]
            get
            {
                if( null == m_Current )
                {
                    m_Current = new BuildVirtualizerDispatcher();
                    // Reading Current here re-enters this getter on the same thread; the field is
                    // already set and the lock is re-entrant, so the new instance is returned and
                    // started.
                    Current.Start();
                }

                return m_Current;
            }
        }
        
        /// <summary>
        /// Set by Start and cleared by Stop.
        /// </summary>
        Thread m_WorkerThread;
        /// <summary>
        /// The item the worker is processing, or null between items; StopBuild reads it from other
        /// threads.
        /// </summary>
        BuildQueueItem m_CurrentBuildQueueItem;

        /// <summary>
        /// Runs on the caller's thread, so the machine lookup and its version-control download
        /// happen before the queue lock is taken and never while it is held. The returned item is
        /// the same object the worker later fills with Ticket and BuildUri, which lets the caller
        /// watch its progress.
        /// </summary>
        public BuildQueueItem QueueBuild( string teamProject, string buildType )
        {
            BuildQueueItem item = new BuildQueueItem();
            item.TeamProject = teamProject;
            item.BuildType = buildType;
            item.BuildMachine = ResolveBuildMachine( teamProject, buildType );
            
            lock( m_Queue )
                m_Queue.Enqueue( item );

            return item;
        }

        /// <summary>
        /// Returns the machine of the first mapping in file order whose BuildType equals buildType
        /// exactly and whose machine is permitted; an unpermitted match is skipped and the search
        /// goes on. Example: mappings (Nightly, vm1) and (Nightly, vm2) with only vm2 permitted
        /// give vm2. With no such mapping, including a missing or unreadable file, the configured
        /// default is returned without the permitted check.
        /// </summary>
        private string ResolveBuildMachine( string teamProject, string buildType )
        {
            if( m_TraceSwitch.TraceVerbose )
                Trace.TraceInformation( "Resolving build machine for team project '{0}' build type '{1}'.", teamProject, buildType );

            MappingCollection mappings = LoadMappingsFromVersionControl( teamProject );
            
            foreach( Mapping mapping in mappings )
            {
                if( ( mapping.BuildType == buildType ) && IsPermittedBuildMachine( mapping.BuildMachine ) )
                {
                    if( m_TraceSwitch.TraceInfo )
                        Trace.TraceInformation( "A virtualization mapping was found. Build machine will be '{0}'.", mapping.BuildMachine );
                    return mapping.BuildMachine;
                }
            }

            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( "Failed to map a build machine, will try the default '{0}'.", Properties.Settings.Default.DefaultBuildMachine );
            return Properties.Settings.Default.DefaultBuildMachine;
        }
        
        /// <summary>
        /// True when the name occurs in the configured PermittedBuildMachines array; Array.IndexOf
        /// uses string equality, so case and spacing must match.
        /// </summary>
        private bool IsPermittedBuildMachine( string buildMachine )
        {
            if( m_TraceSwitch.TraceVerbose )
                Trace.TraceInformation( "Checking that build machine '{0}' is permitted.", buildMachine );

            int index = Array.IndexOf<String>( Properties.Settings.Default.PermittedBuildMachines, buildMachine );
            
            if( -1 != index )
                return true;

            if( m_TraceSwitch.TraceWarning )
                Trace.TraceWarning( "The requested build machine '{0}' was not permitted. Naughty!", buildMachine );
            return false;
        }
        
        /// <summary>
        /// A VersionControlException during download, or any exception while reading or
        /// deserializing, yields an empty collection rather than an error. Exceptions of other
        /// types thrown in the download block reach the caller.
        /// </summary>
        private MappingCollection LoadMappingsFromVersionControl( string teamProject )
        {
            if( m_TraceSwitch.TraceVerbose )
                Trace.TraceInformation( "Downloading build virtualizer mapping file for team project '{0}'.", teamProject );

            MappingCollection mappings = null;

            // GetTempFileName creates an empty file straight away, so a failed download deletes it too.
            string tempFileName = Path.GetTempFileName();
            // Example: team project Alpha gives $/Alpha/TeamBuildTypes/BuildVirtualizer.xml.
            string serverFileName = String.Format( "$/{0}/TeamBuildTypes/BuildVirtualizer.xml", teamProject );
            
            try
            {
                VersionControlServer vcServer = TfsUtility.GetService<VersionControlServer>();
                vcServer.DownloadFile( serverFileName, tempFileName );

                if( m_TraceSwitch.TraceVerbose )
                    Trace.TraceInformation( "Successfully downloaded mapping file from '{0}' to '{1}'.", serverFileName, tempFileName );
            }
            catch( VersionControlException ex )
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( "Failed to download to mappings file from '{0}', that is OK, will return an empty one:\n{1}", serverFileName, ex );
                File.Delete( tempFileName );
                return new MappingCollection();
            }

            try
            {
                if( m_TraceSwitch.TraceVerbose )
                    Trace.TraceInformation( "Deserializing virtualization mapping file '{0}'.", tempFileName );

                using( FileStream tempFile = new FileStream( tempFileName, FileMode.Open ) )
                {
                    XmlSerializer xs = new XmlSerializer( typeof(MappingCollection) );
                    mappings = (MappingCollection)xs.Deserialize( tempFile );
                }

                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( "Successfully deserialized virtualization mapping file '{0}', it contained '{1}' mappings.", tempFileName, mappings.Count );
            }
            catch( Exception ex )
            {
                if( m_TraceSwitch.TraceWarning )
                    Trace.TraceWarning( "Virtualization mapping file '{0}' was downloaded but could not be deserialized. An empty mapping file will be returned:\n{1}", serverFileName, ex );
                // The finally below still runs after this return and deletes the temp file.
                return new MappingCollection();
            }
            finally
            {
                File.Delete( tempFileName );
            }
            
            return mappings;
        }
        
        /// <summary>
        /// Processes each dequeued item fully before looking at the queue again, so builds never
        /// overlap; an empty queue makes it sleep for a second. An exception from an item is logged
        /// and the loop moves on to the next one.
        /// </summary>
        private void Worker()
        {
            while( true )
            {
                // Count is read without the lock; only this loop removes items, and the lock is
                // held just for the Dequeue.
                if( 0 != m_Queue.Count )
                {
                    try
                    {
                        lock( m_Queue )
                            m_CurrentBuildQueueItem = m_Queue.Dequeue();
                        ProcessQueueBuildItem( m_CurrentBuildQueueItem );
                    }
                    catch( Exception ex )
                    {
                        if( m_TraceSwitch.TraceError )
                            Trace.TraceError( @"Failed to process build queue item.
Team Project = '{0}'
Build Type = '{1}'
Build URI = '{2}'
Ticket = '{3}'
Exception = '{4}'", m_CurrentBuildQueueItem.TeamProject, m_CurrentBuildQueueItem.BuildType, m_CurrentBuildQueueItem.BuildUri, m_CurrentBuildQueueItem.Ticket, ex );
                    }
                    finally
                    {
                        // Cleared in every outcome so StopBuild does not match an item that has
                        // finished.
                        m_CurrentBuildQueueItem = null;
                    }
                    
                    continue;
                }
                
                // A newly queued item can wait up to about a second before the worker sees it.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A build that is not in a finished state is recorded as stopped, with now as its finish
        /// time, and reported complete to the build controller; finished builds are left untouched.
        /// </summary>
        private void StopBuildIfNecessary( BuildData build )
        {
            BuildStore buildStore = TfsUtility.GetService<BuildStore>();
            BuildController buildController = TfsUtility.GetService<BuildController>();
            
            if( !IsBuildCompleted( build ) )
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Stopping build:
Team Project = '{0}'
Build Type = '{1}'
Build URI = '{2}'
Build Number = '{3}'", build.TeamProject, build.BuildType, build.BuildUri, build.BuildNumber );

                buildStore.UpdateBuildFinishTime( build.BuildUri, DateTime.Now );
                buildStore.UpdateBuildStatus( build.BuildUri, Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildStopped );
                buildController.BuildCompleted( build.BuildUri );
            }
        }
        
        /// <summary>
        /// Succeeded, failed and stopped count as finished; every other status does not.
        /// </summary>
        private bool IsBuildCompleted( BuildData build )
        {
            return (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildSucceeded == build.BuildStatus) ||
                    (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildFailed == build.BuildStatus) ||
                    (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildStopped == build.BuildStatus);
        }

        /// <summary>
        /// The build runs through four steps in order: reserve, wait for ready, run, release. If
        /// any step throws, the rest are skipped, except the release once a reservation is granted.
        /// </summary>
        private void ProcessQueueBuildItem( BuildQueueItem item )
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Processing Build Queue Item.
Team Project = '{0}'
Build Type = '{1}'", m_CurrentBuildQueueItem.TeamProject, m_CurrentBuildQueueItem.BuildType );

            // Check if a build is running, and stop it...

            EnsureAllBuildsStopped();
            
            // The current build queueing system expects to block until the build has completed
            //
            // Reserve a virtual machine
            // Wait until that virtual machine is ready
            // Run the build and wait for it to complete
            // Release the virtual machine

            ReserveVirtualMachine( item );

            try
            {
                WaitForReadyState( item );

                RunBuildAndWait( item );
            }
            finally
            {
                ReleaseVirtualMachine( item );
            }

            // Reached only when every step succeeds; an exception skips this trace and is logged
            // by Worker instead.
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Finished Processing Build Queue Item.
Team Project = '{0}'
Build Type = '{1}'", m_CurrentBuildQueueItem.TeamProject, m_CurrentBuildQueueItem.BuildType );
        }
        
        /// <summary>
        /// Checks every build of every team project the server lists, so any build still
        /// unfinished, including one left running by an earlier item that timed out, is recorded as
        /// stopped before the next reservation.
        /// </summary>
        private void EnsureAllBuildsStopped()
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( "Ensuring all builds are stopped." );
            
            ICommonStructureService css = TfsUtility.GetService<ICommonStructureService>();
            BuildStore buildStore = TfsUtility.GetService<BuildStore>();
            
            ProjectInfo[] projects = css.ListAllProjects();
        
            foreach( ProjectInfo project in projects )
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( "Stopping builds for Team Project = '{0}'.", project.Name );
                
                BuildData[] builds = buildStore.GetListOfBuilds( project.Name, null );
            
                foreach( BuildData build in builds )
                    StopBuildIfNecessary( build );
            }
        }

        /// <summary>
        /// Returns the ticket from ReserveVirtualMachine to the reservation manager; called from
        /// ProcessQueueBuildItem's finally.
        /// </summary>
        private void ReleaseVirtualMachine( BuildQueueItem item )
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Releasing virtual machine:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'
Build URI = '{3}'", item.TeamProject, item.BuildType, item.Ticket, item.BuildUri );

            m_ReservationManager.Release( item.Ticket );
        }

        /// <summary>
        /// Starts the build and then reads its status every five seconds; any finished status,
        /// failed and stopped included, returns normally. Between polls it throws if the
        /// reservation is no longer Ready or if BuildTimeout has passed since just before the
        /// start; the build itself is not stopped here.
        /// </summary>
        private void RunBuildAndWait( BuildQueueItem item )
        {
            DateTime buildStartTime = DateTime.Now;
            // QueuingBuildAgent.WaitForInlineStart waits for this URI to appear before it reports
            // an inline start.
            item.BuildUri = StartBuild( item );
            
            while( true )
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Checking build status:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'
Build URI = '{3}'", item.TeamProject, item.BuildType, item.Ticket, item.BuildUri );

                BuildStore buildStore = TfsUtility.GetService<BuildStore>();
                
                BuildData build = buildStore.GetBuildDetails( item.BuildUri );
                if( (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildSucceeded == build.BuildStatus) ||
                    (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildStopped == build.BuildStatus) ||
                    (Microsoft.TeamFoundation.Build.Common.BuildConstants.BuildStatus.BuildFailed == build.BuildStatus) )
                {
                    if( m_TraceSwitch.TraceInfo )
                        Trace.TraceInformation( @"Checking build status:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'
Build URI = '{3}'", item.TeamProject, item.BuildType, item.Ticket, item.BuildUri );
                    return;
                }

                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Checking reservation status:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'
Build URI = '{3}'", item.TeamProject, item.BuildType, item.Ticket, item.BuildUri );

                // Check the reservation status
                ReservationManager.ReservationStatus status = m_ReservationManager.Inquire( item.Ticket );

                // Any status but Ready ends the build wait with an exception, after which
                // ProcessQueueBuildItem's finally releases the reservation.
                if( ReservationStatus.Ready != status )
                    throw new Exception( "Reservation status is invalid" );

                // Example: with a BuildTimeout of two hours, the first poll after 2:00:00 throws,
                // up to about five seconds late because of the sleep.
                if( IsBuildTakingTooLong( buildStartTime ) )
                {
                    throw new Exception( "Build is taking too long." );
                }

                Thread.Sleep( 5000 );
            }
        }
        
        /// <summary>
        /// The comparison is strict, so an elapsed time exactly equal to BuildTimeout is not yet
        /// too long.
        /// </summary>
        private bool IsBuildTakingTooLong( DateTime startTime )
        {
            TimeSpan span = DateTime.Now - startTime;
            if( span > Properties.Settings.Default.BuildTimeout )
                return true;
            return false;
        }

        /// <summary>
        /// Machine, project and build type come from the queue item, while directory and server
        /// come from settings, so the directory and machine passed to QueuingBuildAgent.StartBuild
        /// are not used.
        /// </summary>
        private string StartBuild( BuildQueueItem item )
        {
            BuildParameters parameters = new BuildParameters();
            parameters.BuildDirectory = Properties.Settings.Default.BuildDirectory;
            parameters.BuildMachine = item.BuildMachine;
            parameters.TeamFoundationServer = Properties.Settings.Default.TeamFoundationServer;
            parameters.TeamProject = item.TeamProject;
            parameters.BuildType = item.BuildType;
            
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Starting build:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'
Build Directory = '{3}'
Build Machine = '{4}'", item.TeamProject, item.BuildType, item.Ticket, parameters.BuildDirectory, parameters.BuildMachine );
            
            BuildController buildController = TfsUtility.GetService<BuildController>();
            string buildUri = buildController.StartBuild( parameters );
            
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Build started successfully:
Team Project = '{0}'
Build Type = '{1}'
Build URI = '{2}'
Ticket = '{3}'", item.TeamProject, item.BuildType, buildUri, item.Ticket );
            
            return buildUri;
        }
        
        /// <summary>
        /// Ready returns, Error throws, and any other status keeps polling every five seconds until
        /// QueueTimeout has passed since this method began. Example: with a QueueTimeout of 30
        /// minutes and a reservation that stays pending, about 360 polls run before it throws.
        /// </summary>
        private void WaitForReadyState( BuildQueueItem item )
        {
            DateTime queueTime = DateTime.Now;
            
            while( true )
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Waiting for Ready state:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'", item.TeamProject, item.BuildType, item.Ticket );

                ReservationManager.ReservationStatus status = m_ReservationManager.Inquire( item.Ticket );
                
                if( ReservationStatus.Ready == status )
                    return; // All is good!
                else if( ReservationStatus.Error == status )
                    throw new Exception( "Error on the reservation manager." );
                
                if( HasExceededQueueTimeout( queueTime ) )
                    throw new Exception( "Queue timeout!" );

                Thread.Sleep( 5000 );
            }
        }

        private bool HasExceededQueueTimeout( DateTime startTime )
        {
            TimeSpan span = DateTime.Now - startTime;
            if( span > Properties.Settings.Default.QueueTimeout )
                return true;
            return false;
        }

        /// <summary>
        /// The ticket is stored on the item because WaitForReadyState, RunBuildAndWait and
        /// ReleaseVirtualMachine all identify the reservation by it. If Reserve throws, no ticket
        /// is set and the later steps, release included, are skipped.
        /// </summary>
        private void ReserveVirtualMachine( BuildQueueItem item )
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Reserving build machine:
Team Project = '{0}'
Build Type = '{1}'
Build Machine = '{2}'", item.TeamProject, item.BuildType, item.BuildMachine );

            item.Ticket = m_ReservationManager.Reserve( item.BuildMachine );

            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( @"Reservation granted:
Team Project = '{0}'
Build Type = '{1}'
Ticket = '{2}'", item.TeamProject, item.BuildType, item.Ticket );
        }
        
        /// <summary>
        /// IsBackground keeps the worker from holding the process open. A second call without a
        /// Stop in between throws.
        /// </summary>
        public void Start()
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( "Starting build virtualizer dispatcher." );

            if( null == m_WorkerThread )
            {
                m_WorkerThread = new Thread( Worker );
                m_WorkerThread.IsBackground = true;
                m_WorkerThread.Start();
                return;
            }
            throw new InvalidOperationException( "The dispatcher has already been started." );
        }
        
        /// <summary>
        /// Clearing the field lets Start run again, and items still queued stay in the queue.
        /// Calling Stop when no worker was started throws.
        /// </summary>
        public void Stop()
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( "Stopping build virtualizer dispatcher." );

            if( null != m_WorkerThread )
            {
                // Aborting can interrupt an item partway through; a granted reservation is still
                // released.
                m_WorkerThread.Abort();
                m_WorkerThread = null;
                return;
            }
            throw new InvalidOperationException( "The dispatcher was not started." );
        }
        
        /// <summary>
        /// Takes the text before the first underscore of buildNumber as the build type; for
        /// example, Nightly_12 gives Nightly, and a number without an underscore is used whole. The
        /// stop is forwarded only when that type and the team project match the item in progress.
        /// It returns true either way, and buildUri is not used.
        /// </summary>
        public bool StopBuild( string teamProject, string buildNumber, string buildUri )
        {
            const char SEPERATOR = '_';
            
            string[] parts = buildNumber.Split( SEPERATOR );
            string buildType = parts[0];
            
            // The field is read once into a local because the worker may null it at any time, so
            // the checks and the forward use one item.
            BuildQueueItem currentItem = m_CurrentBuildQueueItem;
            if( (null != currentItem) &&
                (currentItem.BuildType == buildType) &&
                (currentItem.TeamProject == teamProject) )
            {
                ForwardStopBuild( currentItem, buildNumber );
            }
            
            return true;
        }

        /// <summary>
        /// Builds a .NET Remoting TCP address on port 9191 of the item's machine, ending in
        /// IBuildAgent's full type name. It gets a proxy for that address and asks the remote agent
        /// to stop the item's build. Any failure, including an unreachable agent, is logged as a
        /// warning and not thrown.
        /// </summary>
        private void ForwardStopBuild( BuildQueueItem buildQueueItem, string buildNumber )
        {
            try
            {
                string buildAgentUri = String.Format( "tcp://{0}:9191/{1}", buildQueueItem.BuildMachine, typeof( Microsoft.TeamFoundation.Build.Common.IBuildAgent ).FullName );

                if( m_TraceSwitch.TraceWarning )
                    Trace.TraceWarning( @"Request to forward a stop build request was received.
Team Project = '{0}'
Build Type = '{1}'
Build URI = '{2}'
Build Agent URI = '{3}'", buildQueueItem.TeamProject, buildNumber, buildQueueItem.BuildUri, buildAgentUri );

                Microsoft.TeamFoundation.Build.Common.IBuildAgent buildAgent = (Microsoft.TeamFoundation.Build.Common.IBuildAgent)Activator.GetObject( typeof( Microsoft.TeamFoundation.Build.Common.IBuildAgent ), buildAgentUri );
                bool result = buildAgent.StopBuild( buildQueueItem.TeamProject, buildNumber, buildQueueItem.BuildUri );

                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Forwarded stop build request outcome was '{4}'.
Team Project = '{0}'
Build Type = '{1}'
Build URI = '{2}'
Build Agent URI = '{3}'", buildQueueItem.TeamProject, buildNumber, buildQueueItem.BuildUri, buildAgentUri, result );
            }
            catch( Exception ex )
            {
                if( m_TraceSwitch.TraceWarning )
                    Trace.TraceWarning( @"Forwarded stop build request failed.
Team Project = '{0}'
Build Number = '{1}'
Build URI = '{2}'
Exception = '{3}'", buildQueueItem.TeamProject, buildNumber, buildQueueItem.BuildUri, ex );
            }
        }
    }
}
