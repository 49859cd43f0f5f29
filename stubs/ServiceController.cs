// Stand-in for Windows' service control manager: a process stands for the service of its name,
// and a stop sends it SIGTERM.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    class TimeoutException : Exception
    {
    }

    class ServiceController(Process process) : IDisposable
    {
        public string ServiceName => process.ProcessName;

        public ServiceControllerStatus Status => process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;

        public static ServiceController[] GetServices()
        {
            return Array.ConvertAll(Process.GetProcesses(), p => new ServiceController(p));
        }

        public void Stop()
        {
            kill(process.Id, 15);
        }

        /// <summary>
        /// This stub ignores the status argument and only waits for the process to exit; the real
        /// class waits for the status asked for.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            if (!process.WaitForExit(timeout))
            {
                throw new TimeoutException();
            }
        }

        public void Dispose()
        {
            process.Dispose();
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
    }
}
