using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO.Pipes;

namespace Agilent.TMFramework.Connectivity
{
    static class ElviZaCode
    {
        /// <summary>
        /// The main entry point for the process
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] {new ElviZa()};

            // Blocks while the service control manager runs the service; the process expects to be
            // started by it.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
