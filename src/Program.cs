/*
 * When run with one fixed first argument, this asks a running admin program, or failing that a
 * server, to shut down over named pipes. It then kills a remaining admin process and stops a
 * Windows service. It returns 1 if the kill throws or the service doesn't stop in time, and 0
 * otherwise; without that argument it does nothing and returns 0.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace UninstallHelper
{
    public class Program
    {
        static int Main(string[] args)
        {
            // Only this exact token as the first argument triggers the shutdown steps.
            if (args.Length > 0 && args[0] == "2o953mnvgu28o4nvmc23vm_:?")
            {
                // The server pipe is tried only when the message to the admin pipe could not be
                // delivered.
                if (!SendThroughPipe("KIKAPCS", "TaltelorPlusAdmin"))
                {
                    SendThroughPipe("SHUTDOWN_SERVER_AT_UNINSTALL", "TaltelorPlusServiceServer");
                }

                var processes = System.Diagnostics.Process.GetProcessesByName("TALTELOR Plus Admin");
                if (processes.Length > 0)
                {
                    try
                    {
                        // Only the first process with that name is killed.
                        processes[0].Kill();
                    }
                    catch (Exception)
                    {
                        return 1;
                    }
                }

                if (!closeService())
                {
                    return 1;
                }

                return 0;
            }
            else
            {
                return 0;
            }
        }

        private static bool closeService()
        {
            using (var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "TALTELOR Plus Service"))
            {
                if ((service != null) && (service.Status == ServiceControllerStatus.Running))
                {
                    service.Stop();
                    try
                    {
                        // Waits up to one minute; a timeout makes the caller return 1.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool SendThroughPipe(string message, string pipeName)
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(pipeName))
                {
                    var dataBuffer = Encoding.Unicode.GetBytes(message);
                    // The message is framed as a 4-byte length prefix in platform byte order,
                    // followed by UTF-16 bytes; for example, "KIKAPCS" has 7 characters, so the
                    // prefix is 14.
                    var dataLength = BitConverter.GetBytes(dataBuffer.Length);

                    // Waits at most 1000 ms to connect; any exception, including a timeout, makes
                    // this method return false.
                    pipeClient.Connect(1000);
                    pipeClient.Write(dataLength, 0, dataLength.Length);
                    pipeClient.WaitForPipeDrain();
                    pipeClient.Write(dataBuffer, 0, dataBuffer.Length);
                    pipeClient.WaitForPipeDrain();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
