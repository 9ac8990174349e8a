/*
 * A remotable IBuildAgent that queues build requests instead of running them. StartBuild passes
 * the project and build type to the dispatcher's queue and waits up to InlineTimeout for the
 * worker to start the build. If the build URI appears in time, it returns true with that URI;
 * otherwise it returns false with a message saying the request is queued. Stop requests go to the
 * dispatcher, and IsBuildInProgress reports false.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.TeamFoundation.Build.Common;
using Microsoft.TeamFoundation.Build.Proxy;
using BuildVirtualizer.Properties;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.Xml.Serialization;
using System.IO;

namespace BuildVirtualizer
{
    public class QueuingBuildAgent : MarshalByRefObject, IBuildAgent
    {
        private static TraceSwitch m_TraceSwitch = new TraceSwitch( "General", String.Empty );

        /// <summary>
        /// Returns false for every team project.
        /// </summary>
        public bool IsBuildInProgress( string teamProject )
        {
            if( m_TraceSwitch.TraceInfo )
                Trace.TraceInformation( "Queueing Build Agent asked if build in progress for Team Project '{0}'.", teamProject );
            return false;
        }

        /// <summary>
        /// Only teamProject and buildType reach the queue; the other arguments are only written to
        /// the trace.
        /// </summary>
        public bool StartBuild( string tfsServer, string teamProject, string buildType, string buildMachine, string buildNumber, string lastBuildNumber, string lastGoodBuildNumber, string buildDirectory, string requestedBy, out string buildUri, out string failureMessage )
        {
            try
            {
                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Queueing Build Agent asked to start build. Request will be queued instead.
TFS Server = '{0}'
Team Project = '{1}'
Build Type = '{2}'
Build Machine = '{3}'
Build Number = '{4}'
Last Build Number = '{5}'
Last Good Build Number = '{6}'
Build Directory = '{7}'
Requested By = '{8}'",
tfsServer, teamProject, buildType, buildMachine, buildNumber, lastBuildNumber, lastGoodBuildNumber, buildDirectory, requestedBy );

                BuildQueueItem item = BuildVirtualizerDispatcher.Current.QueueBuild( teamProject, buildType );

                // Example: with an InlineTimeout of 30 seconds and the worker busy with another
                // build, this returns false, yet the item stays queued and still runs later.
                if( WaitForInlineStart( item ) )
                {
                    if( m_TraceSwitch.TraceInfo )
                        Trace.TraceInformation( @"Build request was started inline.
TFS Server = '{0}'
Team Project = '{1}'
Build Type = '{2}'
Build Machine = '{3}'
Build Number = '{4}'
Last Build Number = '{5}'
Last Good Build Number = '{6}'
Build Directory = '{7}'
Requested By = '{8}'",
tfsServer, teamProject, buildType, buildMachine, buildNumber, lastBuildNumber, lastGoodBuildNumber, buildDirectory, requestedBy );

                    buildUri = item.BuildUri;
                    failureMessage = null;
                    return true;
                }

                if( m_TraceSwitch.TraceInfo )
                    Trace.TraceInformation( @"Build request queued successfully.
TFS Server = '{0}'
Team Project = '{1}'
Build Type = '{2}'
Build Machine = '{3}'
Build Number = '{4}'
Last Build Number = '{5}'
Last Good Build Number = '{6}'
Build Directory = '{7}'
Requested By = '{8}'",
tfsServer, teamProject, buildType, buildMachine, buildNumber, lastBuildNumber, lastGoodBuildNumber, buildDirectory, requestedBy );

                // The request was accepted, but the message goes out through failureMessage with a
                // null buildUri, and the method then returns false.
                failureMessage = "Your manual build request has been queued by the build system. Please subscribe to build alerts to be notified when it is completed.";
                buildUri = null;
            }
            catch( Exception ex )
            {
                if( m_TraceSwitch.TraceError )
                    Trace.TraceError( @"Build requested was not queued successfully.
TFS Server = '{0}'
Team Project = '{1}'
Build Type = '{2}'
Build Machine = '{3}'
Build Number = '{4}'
Last Build Number = '{5}'
Last Good Build Number = '{6}'
Build Directory = '{7}'
Requested By = '{8}'
Exception = '{9}'",
tfsServer, teamProject, buildType, buildMachine, buildNumber, lastBuildNumber, lastGoodBuildNumber, buildDirectory, requestedBy, ex );
                // The exception is logged and then thrown again to the caller.
                throw ex;
            }
            return false;
        }

        /// <summary>
        /// Checks every second for the BuildUri that the dispatcher sets after starting the build.
        /// The strict comparison means a wait exactly equal to InlineTimeout has not yet timed out.
        /// </summary>
        private bool WaitForInlineStart( BuildQueueItem item )
        {
            DateTime queueTime = DateTime.Now;
    
            while( true )
            {
                if( null != item.BuildUri )
                    return true;

                TimeSpan span = DateTime.Now - queueTime;
                if( span > Settings.Default.InlineTimeout )
                    return false;

                Thread.Sleep( 1000 );
            }
        }

        /// <summary>
        /// The dispatcher's StopBuild always returns true.
        /// </summary>
        public bool StopBuild( string teamProject, string buildNumber, string buildUri )
        {
            return BuildVirtualizerDispatcher.Current.StopBuild( teamProject, buildNumber, buildUri );
        }
    }
}
