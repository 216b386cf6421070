/*
 * Lets installer tooling register the service through the designer-built installers that the
 * constructor loads.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace ZooService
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
