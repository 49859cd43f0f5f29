// Stand-in for Windows' named pipe client, whose drain fails here: a client of the Unix socket
// that NamedPipeServerStream listens on.
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Pipes
{
    class NamedPipeClientStream(string pipeName) : IDisposable
    {
        private readonly Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public void Connect(int timeout)
        {
            if (!socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.GetTempPath() + "CoreFxPipe_" + pipeName)).Wait(timeout))
            {
                throw new TimeoutException();
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            socket.Send(buffer, offset, count, SocketFlags.None);
        }

        // Waits until the reader has taken all (TIOCOUTQ is 0).
        public void WaitForPipeDrain()
        {
            while (ioctl((int)socket.Handle, 0x5411, out var unread) == 0 && unread > 0)
            {
                Thread.Sleep(1);
            }
        }

        public void Dispose()
        {
            socket.Dispose();
        }

        [DllImport("libc")]
        private static extern int ioctl(int fd, ulong request, out int count);
    }
}
