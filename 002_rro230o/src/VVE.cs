// VVE: the connection-property manager of a platform; one field per builder property, and the factory A.
using System;
using System.Collections.Generic;

namespace rro230o {
	abstract class VVE {
		public string K, q, U, p, d, glx, i, glz, y, x, f, c, T, m, J, N, V, B, gmd, gme, h, S, w, o, r, Z, qK, qq, qU, qp, qd;
		public int E, gly, L, a, I, gma, j, gmb, gmc, M, G, gmf;
		public bool O, g, t, u, gmg;

		/// <summary>
		/// The manager of a platform: the default platform "ado" knows every property the builder
		/// declares; any other platform gets the reduced manager VVD.
		/// </summary>
		public static VVE A(string platform) {
			return string.Equals(platform, "ado", StringComparison.OrdinalIgnoreCase) ? (VVE)new VVF() : new VVD();
		}

		public abstract void zx();
		public abstract bool zh(string propertyName);
		public abstract List<string> zb();
		public abstract bool zm(string propertyName);
		public abstract bool tV(string propertyName, out object value);
		public abstract bool tr(string propertyName, object value);
		public abstract string zt(string qualifier);
		public abstract void zO(pma properties);
	}
}
