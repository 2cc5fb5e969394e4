using System.ServiceProcess;
using BeldeZa.CredProAgent;

static class ServiceLauncher
{
    static void Main()
    {
        // Blocks until the service stops; works only when launched by the service control manager.
        ServiceBase.Run(new ServiceBase[] { new CredProAgentService() });
    }
}
