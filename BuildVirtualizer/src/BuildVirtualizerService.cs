/*
 * A Windows service named BuildVirtualizer. OnStart hands control to ServiceHelper.Run, OnStop
 * does no work, and Dispose releases the component container when there is one.
 */
using System.ServiceProcess;

namespace BuildVirtualizer
{
    class BuildVirtualizerService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            if( ( disposing ) && ( components != null ) )
                components.Dispose();
            
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BuildVirtualizer";
        }

        public BuildVirtualizerService()
        {
            InitializeComponent();
        }

        protected override void OnStart( string[] args )
        {
			ServiceHelper.Run();
        }

        protected override void OnStop()
        {
        }
    }
}
