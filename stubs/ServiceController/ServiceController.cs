// Stand-in for the service control manager, which these machines lack, as the request viewer asks
// it: Mono's System.ServiceProcess.ServiceController throws NotImplementedException for every
// member. Only the members the viewer calls. A service runs here under mono-service, which writes
// its pid into the lock file given with -l:; the service of a name is Running while
// /tmp/<name>.lock names a live mono-service process, and Stopped otherwise.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    int pid = int.Parse(File.ReadAllText("/tmp/" + name + ".lock").Trim());
                    if (File.ReadAllText("/proc/" + pid + "/cmdline").Contains("mono-service"))
                        return ServiceControllerStatus.Running;
                }
                catch (IOException) { }
                catch (FormatException) { }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Dispose()
        {
        }
    }
}
