using System;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;

namespace QosInterop
{
    // Helpers that apply and release QOS settings on sockets.
    internal sealed class QosHelper
    {
        public static void UpdateQos(Socket sender, Socket receiver, ref IntPtr qosHandle, short dscpValue, ref int flowId, int rate)
        {
            // Zero priority and zero rate together mean no QOS was requested, so the native update
            // is skipped and qosHandle and flowId stay unchanged.
            if (dscpValue != 0 || rate != 0)
                NSSystem.UpdateQOS(sender, receiver, null, ref qosHandle, dscpValue, ref flowId, rate);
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
