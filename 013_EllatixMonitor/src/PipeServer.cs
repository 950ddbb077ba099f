/*
 * Holds one process-wide outbound anonymous pipe whose client handle the helper inherits, and a
 * BinaryWriter over it for settings packets. Start must run before the other members, and written
 * data stays buffered until SendPacket flushes it.
 */
using System.IO.Pipes;
using System.IO;

namespace Ellatix.Monitor
{
    public static class PipeServer
    {
        private static AnonymousPipeServerStream _pipeStreamOut;
        public static BinaryWriter PacketWriter;

        public static void Start()
        {
            _pipeStreamOut = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            PacketWriter = new BinaryWriter(_pipeStreamOut);
        }

        public static void Stop()
        {
            // Close runs only while a client is connected.
            if (_pipeStreamOut != null && _pipeStreamOut.IsConnected)
            {
                _pipeStreamOut.Close();
            }
        }

        public static string GetPipeStreamHandle()
        {
            return _pipeStreamOut?.GetClientHandleAsString() ?? string.Empty;
        }

        public static void SendPacket()
        {
            PacketWriter.Flush();
        }
    }
}
