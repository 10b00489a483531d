using System;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;

namespace QosInterop
{
    // Helpers that apply and release QOS settings on sockets.
    internal sealed class QosHelper
    {
        public static void UpdateQos(Socket socket, Socket remoteSocket, ref IntPtr qosHandle, short trafficType, ref int flowId, int flags)
        {
            // Zero priority and zero flags together mean no QOS was requested, so the native update
            // is skipped and qosHandle and flowId stay unchanged.
            if (trafficType != 0 || flags != 0)
                NSSystem.UpdateQOS(socket, remoteSocket, null, ref qosHandle, trafficType, ref flowId, flags);
        }

        public static void CloseQosHandle(ref IntPtr qosHandle)
        {
            if (qosHandle != IntPtr.Zero)
            {
                NSSystem.QOSCloseHandle(qosHandle);
                // Reset after closing so a repeated call skips the handle instead of closing it
                // twice.
                qosHandle = IntPtr.Zero;
            }
        }
    }
}
