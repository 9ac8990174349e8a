/*
 * Windows service shell whose start and stop open and close the reservation endpoint through
 * ServiceHelper. The build-machine worker itself starts lazily, on the first remote call.
 */
using System.ServiceProcess;
using System.ServiceModel;

namespace BuildVirtualizerProxy
{
    /// <summary>
    /// The ServiceName set in InitializeComponent matches the name ProjectInstaller registers, so
    /// the service control manager can find and start it.
    /// </summary>
    class BuildVirtualizerProxyService : System.ServiceProcess.ServiceBase
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public BuildVirtualizerProxyService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            ServiceHelper.Start();
        }

        protected override void OnStop()
        {
            ServiceHelper.Stop();
        }

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // BuildVirtualizerProxyService
            // 
            this.ServiceName = "BuildVirtualizerProxy";
        }

        #endregion
    }
}
