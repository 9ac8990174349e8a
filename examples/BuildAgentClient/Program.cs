// Plays the Team Foundation Server's side of port 9191: it calls the build agent that
// BuildVirtualizer serves, as the server would, and prints what comes back.
//   BuildAgentClient <host> start <team project> <build type>
//   BuildAgentClient <host> stop <team project> <build number>
//   BuildAgentClient <host> inprogress <team project>
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.TeamFoundation.Build.Common;

class Program
{
    static void Main( string[] args )
    {
        ChannelServices.RegisterChannel( new TcpClientChannel(), false );
        IBuildAgent agent = (IBuildAgent)Activator.GetObject( typeof( IBuildAgent ),
            String.Format( "tcp://{0}:9191/{1}", args[0], typeof( IBuildAgent ).FullName ) );

        if( args[1] == "start" )
        {
            string buildUri, failureMessage;
            bool started = agent.StartBuild( "tfs", args[2], args[3], args[0], null, null, null, null, Environment.UserName, out buildUri, out failureMessage );
            Console.WriteLine( "{0} {1}", started, started ? buildUri : failureMessage );
        }
        else if( args[1] == "stop" )
            Console.WriteLine( agent.StopBuild( args[2], args[3], null ) );
        else
            Console.WriteLine( agent.IsBuildInProgress( args[2] ) );
    }
}
