namespace rro230o {
	internal sealed class ForwardingLayer : ForwardingLayerBase, IForwardedCalls {
		public void gz(bool value) => Inner.gz(value);
		public void zw(bool value) => Inner.zw(value);
		/// <summary>
		/// Runs the base eU before forwarding to Inner.
		/// </summary>
		public override void eU() {
			base.eU();
			Inner.eU();
		}
		/// <summary>
		/// Before forwarding the new target, releases the Handle if one is held, then zeroes it
		/// so a repeated call skips the release.
		/// </summary>
		public void SetTarget(IHandleOwner target) {
			if (Handle != 0L) {
				GCHandleUtil.Free(Handle);
				HandleOwner.DropHandle(Handle);
				Inner.zS(Handle);
				Inner.N();
				Handle = 0L;
			}
			Inner.SetTarget(target);
		}
		public void xQ(byte[] buffer, int offset, int count) => Inner.xQ(buffer, offset, count);
		public void eS(int value) => Inner.eS(value);
		public void gg(int value) => Inner.gg(value);
		public void gP() => Inner.gP();
		public void gQ() => Inner.gQ();
		public void zl(string text) => Inner.zl(text);
		public void zS(long value) => Inner.zS(value);
	}
}
