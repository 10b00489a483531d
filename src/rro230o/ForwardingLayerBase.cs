using System;
using System.Runtime.InteropServices;

namespace rro230o {
	/// <summary>
	/// The base of a forwarding layer: Inner is the layer it forwards to, Handle a handle it holds (0 when
	/// none) and HandleOwner the owner that the handle is released from.
	/// </summary>
	internal abstract class ForwardingLayerBase {
		internal IForwardedCalls Inner;
		internal long Handle;
		internal IHandleOwner HandleOwner;
		public virtual void eU() {
		}
		public void N() => Inner.N();
	}
	/// <summary>
	/// The calls that a layer takes and hands on to the layer under it.
	/// </summary>
	internal interface IForwardedCalls {
		void gz(bool value);
		void zw(bool value);
		void eU();
		void SetTarget(IHandleOwner target);
		void xQ(byte[] buffer, int offset, int count);
		void eS(int value);
		void gg(int value);
		void gP();
		void gQ();
		void zl(string text);
		void zS(long value);
		void N();
	}
	/// <summary>
	/// The owner of a layer's handle: DropHandle drops a handle that was released.
	/// </summary>
	internal interface IHandleOwner {
		void DropHandle(long handle);
	}
	internal static class GCHandleUtil {
		/// <summary>
		/// Frees the handle (a GCHandle in its long form).
		/// </summary>
		public static void Free(long handle) => GCHandle.FromIntPtr(new IntPtr(handle)).Free();
	}
}
