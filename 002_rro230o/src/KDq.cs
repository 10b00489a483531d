// KDq: fetches an HTTP or HTTPS request's content; it runs on the project's own HTTP client (not yet in the build).
using System.IO;

namespace rro230o {
	static class KDq {
		public static Stream A(pWg request, KDV handler) {
			throw new US("HTTP and HTTPS feeds need the project's HTTP client, which is not in the build yet: " + request.Ua("URI"));
		}
	}
}
