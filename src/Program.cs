/*
 * Entry point: hands one IIS7Service instance to the service control manager. ServiceBase.Run
 * blocks until the service stops.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace SELDABEX
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new IIS7Service() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
