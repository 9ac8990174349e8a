// Stand-in for the Team Foundation Server and its client libraries, a host that cannot be had
// here. It holds only what BuildVirtualizer calls. The server is a folder on this machine: each
// subfolder is a team project, and "$/P/..." in version control is the file P/... of that folder.
// Builds live in memory for the life of the process. No build machine runs here, so every build
// the controller starts is finished at once as BuildSucceeded.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.Build.Common;
using Microsoft.TeamFoundation.Build.Proxy;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public static class TeamFoundationServerFactory
    {
        static Dictionary<string, TeamFoundationServer> m_Servers = new Dictionary<string, TeamFoundationServer>();

        /// <summary>
        /// The name is the server's folder, relative to the program's folder unless rooted. The
        /// same name always gives the same server, and so the same builds.
        /// </summary>
        public static TeamFoundationServer GetServer( string name )
        {
            lock( m_Servers )
            {
                TeamFoundationServer server;
                if( !m_Servers.TryGetValue( name, out server ) )
                {
                    server = new TeamFoundationServer( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, name ) );
                    m_Servers.Add( name, server );
                }
                return server;
            }
        }
    }

    public class TeamFoundationServer
    {
        Dictionary<Type, object> m_Services = new Dictionary<Type, object>();

        internal TeamFoundationServer( string folder )
        {
            Directory.CreateDirectory( folder );
            BuildStore buildStore = new BuildStore();
            m_Services.Add( typeof( VersionControlServer ), new VersionControlServer( folder ) );
            m_Services.Add( typeof( BuildStore ), buildStore );
            m_Services.Add( typeof( BuildController ), new BuildController( buildStore ) );
            m_Services.Add( typeof( ICommonStructureService ), new CommonStructureService( folder ) );
        }

        public object GetService( Type serviceType )
        {
            object service;
            m_Services.TryGetValue( serviceType, out service );
            return service;
        }
    }
}

namespace Microsoft.TeamFoundation.Server
{
    public class ProjectInfo
    {
        /// <summary>
        /// This stub's ProjectInfo carries only Name. The library's ProjectInfo also carries the
        /// project's URI and status.
        /// </summary>
        public string Name { get; set; }
    }

    public interface ICommonStructureService
    {
        ProjectInfo[] ListAllProjects();
    }

    class CommonStructureService : ICommonStructureService
    {
        string m_Folder;

        internal CommonStructureService( string folder )
        {
            m_Folder = folder;
        }

        public ProjectInfo[] ListAllProjects()
        {
            List<ProjectInfo> projects = new List<ProjectInfo>();
            foreach( string folder in Directory.GetDirectories( m_Folder ) )
                projects.Add( new ProjectInfo { Name = Path.GetFileName( folder ) } );
            return projects.ToArray();
        }
    }
}

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlException : Exception
    {
        public VersionControlException( string message ) : base( message )
        {
        }
    }

    public class VersionControlServer
    {
        string m_Folder;

        internal VersionControlServer( string folder )
        {
            m_Folder = folder;
        }

        public void DownloadFile( string serverPath, string localFileName )
        {
            string path = Path.Combine( m_Folder, serverPath.TrimStart( '$', '/' ) );
            if( !serverPath.StartsWith( "$/" ) || !File.Exists( path ) )
                throw new VersionControlException( String.Format( "There is no item '{0}' in version control.", serverPath ) );
            File.Copy( path, localFileName, true );
        }
    }
}

namespace Microsoft.TeamFoundation.Build.Common
{
    public interface IBuildAgent
    {
        bool IsBuildInProgress( string teamProject );
        bool StartBuild( string tfsServer, string teamProject, string buildType, string buildMachine, string buildNumber, string lastBuildNumber, string lastGoodBuildNumber, string buildDirectory, string requestedBy, out string buildUri, out string failureMessage );
        bool StopBuild( string teamProject, string buildNumber, string buildUri );
    }

    public static class BuildConstants
    {
        public static class BuildStatus
        {
            public const string BuildSucceeded = "Succeeded";
            public const string BuildFailed = "Failed";
            public const string BuildStopped = "Stopped";
        }
    }
}

namespace Microsoft.TeamFoundation.Build.Proxy
{
    public class BuildParameters
    {
        public string TeamFoundationServer { get; set; }
        public string TeamProject { get; set; }
        public string BuildType { get; set; }
        public string BuildMachine { get; set; }
        public string BuildDirectory { get; set; }
    }

    public class BuildData
    {
        public string TeamProject { get; set; }
        public string BuildType { get; set; }
        public string BuildMachine { get; set; }
        public string BuildNumber { get; set; }
        public string BuildUri { get; set; }
        public string BuildStatus { get; set; }
        public DateTime FinishTime { get; set; }
    }

    public class BuildStore
    {
        internal List<BuildData> m_Builds = new List<BuildData>();

        internal BuildStore()
        {
        }

        /// <summary>
        /// A null build type gives all of the project's builds.
        /// </summary>
        public BuildData[] GetListOfBuilds( string teamProject, string buildType )
        {
            lock( m_Builds )
                return m_Builds.FindAll( delegate( BuildData build ) { return build.TeamProject == teamProject && ( null == buildType || build.BuildType == buildType ); } ).ToArray();
        }

        public BuildData GetBuildDetails( string buildUri )
        {
            lock( m_Builds )
            {
                BuildData build = m_Builds.Find( delegate( BuildData item ) { return item.BuildUri == buildUri; } );
                if( null == build )
                    throw new ArgumentException( String.Format( "There is no build '{0}'.", buildUri ) );
                return build;
            }
        }

        public void UpdateBuildFinishTime( string buildUri, DateTime finishTime )
        {
            GetBuildDetails( buildUri ).FinishTime = finishTime;
        }

        public void UpdateBuildStatus( string buildUri, string buildStatus )
        {
            GetBuildDetails( buildUri ).BuildStatus = buildStatus;
        }
    }

    public class BuildController
    {
        BuildStore m_BuildStore;

        internal BuildController( BuildStore buildStore )
        {
            m_BuildStore = buildStore;
        }

        public string StartBuild( BuildParameters parameters )
        {
            BuildData build = new BuildData();
            lock( m_BuildStore.m_Builds )
            {
                int number = m_BuildStore.m_Builds.Count + 1;
                build.TeamProject = parameters.TeamProject;
                build.BuildType = parameters.BuildType;
                build.BuildMachine = parameters.BuildMachine;
                // The number after the date is one more than the count of all builds in the store,
                // across projects and types. With two builds stored, the next Nightly build is
                // numbered ".3". Team Build instead counts builds of the same type on the same
                // day.
                build.BuildNumber = String.Format( "{0}_{1:yyyyMMdd}.{2}", parameters.BuildType, DateTime.Now, number );
                build.BuildUri = "vstfs:///Build/Build/" + number;
                build.BuildStatus = BuildConstants.BuildStatus.BuildSucceeded;
                build.FinishTime = DateTime.Now;
                m_BuildStore.m_Builds.Add( build );
            }
            return build.BuildUri;
        }

        /// <summary>
        /// Throws for a build it does not know.
        /// </summary>
        public void BuildCompleted( string buildUri )
        {
            m_BuildStore.GetBuildDetails( buildUri );
        }
    }
}
