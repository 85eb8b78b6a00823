/*
 * Registers the service with installer tools, which apply the LocalSystem account and automatic
 * start type set in the designer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AliyunIpPush
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
