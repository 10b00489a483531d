namespace rro230o {
	internal sealed class VpK : VTS, Vpp {
		public void gz(bool value) => i.gz(value);
		public void zw(bool value) => i.zw(value);
		/// <summary>
		/// Runs the base eU before forwarding to i.
		/// </summary>
		public override void eU() {
			base.eU();
			i.eU();
		}
		/// <summary>
		/// Before forwarding the new target, releases the handle in j if one is held, then zeroes j
		/// so a repeated call skips the release.
		/// </summary>
		public void zi(VTQ target) {
			bool noHandle = j == 0L;
			if (!noHandle) {
				gjm.H(j);
				a.W(j);
				i.zS(j);
				i.N();
				j = 0L;
			}
			i.zi(target);
		}
		public void xQ(byte[] buffer, int offset, int count) => i.xQ(buffer, offset, count);
		public void eS(int value) => i.eS(value);
		public void gg(int value) => i.gg(value);
		public void gP() => i.gP();
		public void gQ() => i.gQ();
		public void zl(string text) => i.zl(text);
		public void zS(long value) => i.zS(value);
	}
}
