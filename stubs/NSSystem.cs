// Stand-in for nsoftware.Sys.Internal.Public.NSSystem, the native Windows quality-of-service (qWAVE)
// helper: that library is not available here, so it answers as a platform without QoS.
using System;
using System.Net;
using System.Net.Sockets;

namespace nsoftware.Sys.Internal.Public {
	static partial class NSSystem {
		public static void UpdateQOS(Socket socket, Socket remoteSocket, EndPoint remote, ref IntPtr qosHandle, short trafficType, ref int flowId, int flags) {
			throw new PlatformNotSupportedException("Quality of service is not available here.");
		}
		public static void QOSCloseHandle(IntPtr qosHandle) {
			throw new PlatformNotSupportedException("Quality of service is not available here.");
		}
	}
}
