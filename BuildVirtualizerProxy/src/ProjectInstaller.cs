/*
 * Installer found by the installation tooling through RunInstaller. It registers the service under
 * the same name the service class uses and sets it to start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace BuildVirtualizerProxy
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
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
            this.m_ServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.m_ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // m_ServiceProcessInstaller
            // 
            this.m_ServiceProcessInstaller.Password = null;
            this.m_ServiceProcessInstaller.Username = null;
            // 
            // m_ServiceInstaller
            // 
            this.m_ServiceInstaller.DisplayName = "Build Virtualizer Proxy";
            this.m_ServiceInstaller.ServiceName = "BuildVirtualizerProxy";
            this.m_ServiceInstaller.ServicesDependedOn = new string[] {
        "vmh",
        "w3svc"};
            this.m_ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.m_ServiceProcessInstaller,
            this.m_ServiceInstaller});

        }

        #endregion

        /// <summary>
        /// Created in InitializeComponent and added to Installers. The process installer covers the
        /// account; the service installer covers the name, the start mode, and the services vmh and
        /// w3svc that must be running first.
        /// </summary>
        private ServiceProcessInstaller m_ServiceProcessInstaller;
        private ServiceInstaller m_ServiceInstaller;
    }
}
