/*
 * Passes socket quality-of-service updates to an external system library and closes the handle it
 * returns.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace App.Cryptography
{
	internal sealed class QosHelper
	{
		public static void UpdateQos(Socket socket, Socket remoteSocket, ref IntPtr qosHandle, short trafficType, ref int flowId, int flags)
		{
			// When both trafficType and flags are zero, nothing is called and qosHandle and flowId
			// keep their values.
			if (trafficType != 0 || flags != 0)
			{
				nsoftware.Sys.Internal.Public.NSSystem.UpdateQOS(socket, remoteSocket, (EndPoint)null, ref qosHandle, trafficType, ref flowId, flags);
			}
		}

		public static void ReleaseQosHandle(ref IntPtr qosHandle)
		{
			if (qosHandle != IntPtr.Zero)
			{
				nsoftware.Sys.Internal.Public.NSSystem.QOSCloseHandle(qosHandle);
				// Zeroing the handle makes a repeated release do nothing.
				qosHandle = IntPtr.Zero;
			}
		}
	}
}
