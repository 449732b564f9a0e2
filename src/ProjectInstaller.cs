/*
 * Installs the service to run as LocalSystem and start automatically, through the designer-built
 * installers.
 */
using System.Configuration.Install;
using System.Data.SqlClient;
using System.ComponentModel;

namespace SMSScheduler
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
