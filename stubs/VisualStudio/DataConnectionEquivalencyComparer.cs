// Stand-in for Visual Studio's Microsoft.VisualStudio.Data.Framework.DataConnectionEquivalencyComparer: the host asks whether two connections are the same.
using Microsoft.VisualStudio.Data.Services.SupportEntities;

namespace Microsoft.VisualStudio.Data.Framework {
	public abstract class DataConnectionEquivalencyComparer {
		public bool Equals(IVsDataConnectionProperties connectionProperties1, IVsDataConnectionProperties connectionProperties2) {
			return AreEquivalent(connectionProperties1, connectionProperties2);
		}

		protected abstract bool AreEquivalent(IVsDataConnectionProperties connectionProperties1, IVsDataConnectionProperties connectionProperties2);
	}
}
