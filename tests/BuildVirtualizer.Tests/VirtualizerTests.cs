using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using BuildVirtualizer;
using BuildVirtualizer.ReservationManager;
using Microsoft.TeamFoundation.Build.Common;
using Microsoft.TeamFoundation.Build.Proxy;
using Microsoft.TeamFoundation.Client;
using Microsoft.VirtualServer.Interop;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays the build agent on another machine: listens on its own loopback address, in an
    /// AppDomain of its own, and records the stops it is sent.
    /// </summary>
    public class AgentOnBuildMachine : MarshalByRefObject, IBuildAgent
    {
        /// <summary>
        /// StopBuild runs on remoting threads, so the list is locked, and Stops hands out a copy.
        /// </summary>
        List<string> m_Stops = new List<string>();

        public string[] Stops
        {
            get { lock( m_Stops ) return m_Stops.ToArray(); }
        }

        public void Listen( string address )
        {
            IDictionary properties = new Hashtable();
            properties["name"] = "agent";
            properties["port"] = 9191;
            properties["bindTo"] = address;
            ChannelServices.RegisterChannel( new TcpChannel( properties, null, null ), false );
            RemotingServices.Marshal( this, typeof( IBuildAgent ).FullName );
        }

        public bool IsBuildInProgress( string teamProject )
        {
            return false;
        }

        public bool StartBuild( string tfsServer, string teamProject, string buildType, string buildMachine, string buildNumber, string lastBuildNumber, string lastGoodBuildNumber, string buildDirectory, string requestedBy, out string buildUri, out string failureMessage )
        {
            throw new NotSupportedException();
        }

        public bool StopBuild( string teamProject, string buildNumber, string buildUri )
        {
            // Recorded as "project number", the form the test compares against.
            lock( m_Stops )
                m_Stops.Add( teamProject + " " + buildNumber );
            return true;
        }
    }

    public class VirtualizerTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance for each test, while the "agent" channel can
        /// be registered only once. A second registration under the same channel name throws.
        /// </summary>
        static AgentOnBuildMachine m_AgentOnBuildMachine;
        BuildVirtualizerDispatcher m_Dispatcher;
        /// <summary>
        /// The factory returns the same server for "tfs", so this is the store in which the builds
        /// started by these tests are looked up.
        /// </summary>
        BuildStore m_BuildStore = (BuildStore)TeamFoundationServerFactory.GetServer( "tfs" ).GetService( typeof( BuildStore ) );

        /// <summary>
        /// The build server's view of this program: its agent at port 9191 of this machine.
        /// </summary>
        IBuildAgent m_Agent;

        public VirtualizerTests()
        {
            Hosts.Start();
            // GetObject only builds a proxy; the first call is what connects to the virtualizer.
            m_Agent = (IBuildAgent)Activator.GetObject( typeof( IBuildAgent ), "tcp://127.0.0.1:9191/" + typeof( IBuildAgent ).FullName );
            m_Dispatcher = BuildVirtualizerDispatcher.Current;
            WriteMappingFile( "Remoting", Mapping( "Nightly", "BUILDSERVER2" ) );
            WriteMappingFile( "Agent", Mapping( "Nightly", "127.0.0.2" ) );
            // NOTPERMITTED is not in PermittedBuildMachines, so the first permitted mapping,
            // BUILDSERVER2, is chosen. The BUILDSERVER1 mapping after it is never reached.
            WriteMappingFile( "Mapped", Mapping( "Nightly", "NOTPERMITTED" ) + Mapping( "Nightly", "BUILDSERVER2" ) + Mapping( "Nightly", "BUILDSERVER1" ) );
            // Unclosed XML, so reading this file fails and the default machine is used.
            WriteMappingFile( "BadFile", "<Mappings><Mapping>" );
        }

        static string Mapping( string buildType, string buildMachine )
        {
            return String.Format( "<Mapping><BuildType>{0}</BuildType><BuildMachine>{1}</BuildMachine></Mapping>", buildType, buildMachine );
        }

        static void WriteMappingFile( string teamProject, string mappings )
        {
            // In the stub, "$/<project>/TeamBuildTypes/BuildVirtualizer.xml" is read from this
            // folder under "tfs".
            string folder = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "tfs", teamProject, "TeamBuildTypes" );
            Directory.CreateDirectory( folder );
            File.WriteAllText( Path.Combine( folder, "BuildVirtualizer.xml" ), "<Mappings>" + mappings + "</Mappings>" );
        }

        [Fact]
        public void BuildRequestedOverRemotingRunsOnTheMappedMachine()
        {
            string buildUri, failureMessage;
            // The "virtualizer" machine argument does not decide where the build runs; the mapping
            // does. The build starts within the 15-second InlineTimeout, so the call returns true
            // with a URI.
            Assert.True( m_Agent.StartBuild( "tfs", "Remoting", "Nightly", "virtualizer", null, null, null, null, "tests", out buildUri, out failureMessage ) );
            Assert.Equal( "BUILDSERVER2", m_BuildStore.GetBuildDetails( buildUri ).BuildMachine );
            // Once the build is done, its reservation is released, and the proxy saves the
            // machine.
            Assert.True( Hosts.WaitUntil( () => Hosts.State( "BUILDSERVER2" ) == VMVMState.VMVMState_Saved, 10 ) );
        }

        [Fact]
        public void FirstPermittedMappingWinsElseTheDefault()
        {
            Assert.Equal( "BUILDSERVER2", m_Dispatcher.QueueBuild( "Mapped", "Nightly" ).BuildMachine );
            // "NoFile" has no mapping file, so its item falls back to DefaultBuildMachine.
            Assert.Equal( "BUILDSERVER1", m_Dispatcher.QueueBuild( "NoFile", "Nightly" ).BuildMachine );
            BuildQueueItem last = m_Dispatcher.QueueBuild( "BadFile", "Nightly" );
            Assert.Equal( "BUILDSERVER1", last.BuildMachine );
            // Waits for the last of the three items so the queue is empty for the next test.
            Assert.True( Hosts.WaitUntil( () => null != last.BuildUri, 60 ) );
        }

        [Fact]
        public void BuildNotStartedWithinInlineTimeoutIsReportedQueued()
        {
            string buildUri, failureMessage;
            Assert.False( m_Agent.StartBuild( "tfs", "Agent", "Nightly", "virtualizer", null, null, null, null, "tests", out buildUri, out failureMessage ) );
            Assert.Null( buildUri );
            Assert.Contains( "has been queued", failureMessage );
        }

        [Fact]
        public void StopIsForwardedOnlyForTheItemInProgress()
        {
            if( null == m_AgentOnBuildMachine )
            {
                // The agent's domain copies this domain's setup, so it loads the same assembly.
                // Listen, called through the returned proxy, registers the channel in that domain.
                AppDomain domain = AppDomain.CreateDomain( "127.0.0.2", null, AppDomain.CurrentDomain.SetupInformation );
                m_AgentOnBuildMachine = (AgentOnBuildMachine)domain.CreateInstanceAndUnwrap( typeof( AgentOnBuildMachine ).Assembly.FullName, typeof( AgentOnBuildMachine ).FullName );
                m_AgentOnBuildMachine.Listen( "127.0.0.2" );
            }
            BuildQueueItem item = m_Dispatcher.QueueBuild( "Agent", "Nightly" );
            // A Ticket means the item holds a reservation but has no build, so it is the item in
            // progress.
            Assert.True( Hosts.WaitUntil( () => null != item.Ticket, 30 ) );

            // All three calls return true. Only the one naming project Agent with a Nightly build
            // number is passed on to the agent on 127.0.0.2.
            Assert.True( m_Agent.StopBuild( "Agent", "Weekly_20261213.1", null ) );
            Assert.True( m_Agent.StopBuild( "Remoting", "Nightly_20261213.1", null ) );
            Assert.True( m_Agent.StopBuild( "Agent", "Nightly_20261213.1", null ) );
            Assert.Equal( new string[] { "Agent Nightly_20261213.1" }, m_AgentOnBuildMachine.Stops );

            // Leaves the dispatcher idle for the next test, once the refused item has failed.
            BuildQueueItem next = m_Dispatcher.QueueBuild( "Remoting", "Nightly" );
            Assert.True( Hosts.WaitUntil( () => null != next.BuildUri, 30 ) );
        }

        [Fact]
        public void UnfinishedBuildIsStoppedBeforeTheNextItem()
        {
            BuildParameters parameters = new BuildParameters();
            parameters.TeamProject = "Remoting";
            parameters.BuildType = "Nightly";
            // The stub finishes builds at once, so this build is marked InProgress by hand. That
            // gives Remoting an unfinished Nightly build before the new item is queued.
            string leftOver = ( (BuildController)TeamFoundationServerFactory.GetServer( "tfs" ).GetService( typeof( BuildController ) ) ).StartBuild( parameters );
            m_BuildStore.UpdateBuildStatus( leftOver, "InProgress" );
            DateTime before = DateTime.Now;

            BuildQueueItem item = m_Dispatcher.QueueBuild( "Remoting", "Nightly" );
            Assert.True( Hosts.WaitUntil( () => null != item.BuildUri, 30 ) );
            BuildData stopped = m_BuildStore.GetBuildDetails( leftOver );
            Assert.Equal( BuildConstants.BuildStatus.BuildStopped, stopped.BuildStatus );
            // The stop time falls after the item was queued and no later than the new build's
            // finish. This shows the left-over build was stopped before the item's build ran.
            Assert.InRange( stopped.FinishTime, before, m_BuildStore.GetBuildDetails( item.BuildUri ).FinishTime );
        }

        [Fact]
        public void ItemRefusedByTheProxyFailsAtOnceAndTheQueueGoesOn()
        {
            BuildQueueItem refused = m_Dispatcher.QueueBuild( "Agent", "Nightly" );
            BuildQueueItem next = m_Dispatcher.QueueBuild( "Remoting", "Nightly" );
            // Well before the refused item's 20-second QueueTimeout could have passed.
            Assert.True( Hosts.WaitUntil( () => null != next.BuildUri, 18 ) );
            // The refused item failed without a build.
            Assert.Null( refused.BuildUri );
        }

        [Fact]
        public void ItemStillQueuedAtQueueTimeoutFailsAndTheQueueGoesOn()
        {
            ReservationManagerClient client = new ReservationManagerClient();
            // A separate client holds BUILDSERVER1. The proxy grants one reservation at a time, so
            // the dispatcher's item stays Queued behind it.
            string holder = client.Reserve( "BUILDSERVER1" );
            // Each call to held is also an Inquire that keeps the holder's reservation from timing
            // out.
            Func<bool> held = () => ReservationStatus.Ready == client.Inquire( holder );
            Assert.True( Hosts.WaitUntil( held, 30 ) );

            Stopwatch watch = Stopwatch.StartNew();
            BuildQueueItem waiting = m_Dispatcher.QueueBuild( "Remoting", "Nightly" );
            BuildQueueItem next = m_Dispatcher.QueueBuild( "Remoting", "Nightly" );
            // The condition polls the holder about every 100 ms to keep it Ready. Meanwhile the
            // waiting item reaches its 20-second QueueTimeout and fails, and the next item takes a
            // ticket.
            Assert.True( Hosts.WaitUntil( () => held() && null != next.Ticket, 40 ) );
            Assert.True( watch.Elapsed > TimeSpan.FromSeconds( 20 ) );

            // The failed item released its reservation before the next one was taken.
            Assert.Equal( ReservationStatus.Released, client.Inquire( waiting.Ticket ) );
            client.Release( holder );
            // With BUILDSERVER1 free, the next item gets its build.
            Assert.True( Hosts.WaitUntil( () => null != next.BuildUri, 15 ) );
            Assert.Null( waiting.BuildUri );
        }
    }
}
