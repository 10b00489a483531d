// The multi-precision word array BinaryFieldOps works on: a number (prime fields) or a polynomial over GF(2) (binary fields).
using System;
using System.Security.Cryptography;

namespace App.Cryptography {
	/// <summary>
	/// Unsigned number in 32-bit words, least significant first: B holds the words, yp how many are in use (0 marks the
	/// point at infinity for the curve code). Words past yp are not read as part of the value.
	/// </summary>
	sealed class BinaryPolynomial {
		/// <summary>Room for a double-length product of the largest field (571 bits) and the words its reduction reads.</summary>
		const int Capacity = 72;
		/// <summary>A zero value of full capacity.</summary>
		internal static readonly BinaryPolynomial s = new BinaryPolynomial();
		static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
		internal uint[] B = new uint[Capacity];
		internal int yp;

		static uint Word(BinaryPolynomial a, int index) {
			return index < a.yp ? a.B[index] : 0u;
		}

		/// <summary>r = a + b.</summary>
		internal static void Y(BinaryPolynomial a, BinaryPolynomial b, BinaryPolynomial r) {
			int length = Math.Max(a.yp, b.yp);
			ulong carry = 0;
			for (int i = 0; i < length; i++) {
				carry += (ulong)Word(a, i) + Word(b, i);
				r.B[i] = (uint)carry;
				carry >>= 32;
			}
			if (carry != 0)
				r.B[length++] = (uint)carry;
			r.yp = length;
		}

		/// <summary>r = a - b, for a not below b.</summary>
		internal static void K(BinaryPolynomial a, BinaryPolynomial b, BinaryPolynomial r) {
			int length = Math.Max(a.yp, b.yp);
			long borrow = 0;
			for (int i = 0; i < length; i++) {
				borrow += (long)Word(a, i) - Word(b, i);
				r.B[i] = (uint)borrow;
				borrow >>= 32;
			}
			r.yp = length;
		}

		/// <summary>a = a + 1.</summary>
		internal static void K(BinaryPolynomial a) {
			int i = 0;
			while (i < a.yp && ++a.B[i] == 0)
				i++;
			if (i == a.yp)
				a.B[a.yp++] = 1;
		}

		/// <summary>a ≥ b as numbers, whatever their lengths.</summary>
		internal static bool j(BinaryPolynomial a, BinaryPolynomial b) {
			for (int i = Math.Max(a.yp, b.yp) - 1; i >= 0; i--) {
				uint left = Word(a, i), right = Word(b, i);
				if (left != right)
					return left > right;
			}
			return true;
		}

		/// <summary>Copies a's words and length into r.</summary>
		internal static void H(ref BinaryPolynomial r, BinaryPolynomial a) {
			if (r == a)
				return;
			Array.Copy(a.B, 0, r.B, 0, a.yp);
			r.yp = a.yp;
		}

		/// <summary>r = a · b, in a.yp + b.yp words.</summary>
		internal static void D(BinaryPolynomial a, BinaryPolynomial b, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).V(ToNumber(b)), a.yp + b.yp, r);
		}

		static BigNumber ToNumber(BinaryPolynomial a) {
			return new BigNumber(1, BinaryFieldOps.ToBytes(a));
		}

		/// <summary>Sets r to a number that fits in words words.</summary>
		static void FromNumber(BigNumber number, int words, BinaryPolynomial r) {
			byte[] bytes = number.S();
			r.yp = words;
			Array.Clear(r.B, 0, r.yp);
			for (int i = 0; i < bytes.Length && i < 4 * r.yp; i++)
				r.B[i / 4] |= (uint)bytes[bytes.Length - 1 - i] << (8 * (i % 4));
		}

		/// <summary>r = a mod m.</summary>
		internal static void V(BinaryPolynomial a, BinaryPolynomial m, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).P(ToNumber(m)), m.yp, r);
		}

		/// <summary>r = a^e mod m.</summary>
		internal static void J(BinaryPolynomial a, BinaryPolynomial e, BinaryPolynomial m, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).K(ToNumber(e), ToNumber(m)), m.yp, r);
		}

		/// <summary>a = a &lt;&lt; 1, growing by a word when a bit leaves the top.</summary>
		internal static void J(BinaryPolynomial a) {
			uint carry = 0;
			for (int i = 0; i < a.yp; i++) {
				uint word = a.B[i];
				a.B[i] = word << 1 | carry;
				carry = word >> 31;
			}
			if (carry != 0)
				a.B[a.yp++] = carry;
		}

		/// <summary>a = a &gt;&gt; n.</summary>
		internal static void r(BinaryPolynomial a, int n) {
			int words = n >> 5, bits = n & 31;
			for (int i = 0; i < a.yp; i++) {
				ulong pair = (ulong)Word(a, i + words) | (ulong)Word(a, i + words + 1) << 32;
				a.B[i] = (uint)(pair >> bits);
			}
		}

		/// <summary>a = a &gt;&gt; 1.</summary>
		internal static void R(BinaryPolynomial a) {
			r(a, 1);
		}

		/// <summary>r = a &lt;&lt; n, in as many words as its top bit needs.</summary>
		internal static void u(BinaryPolynomial a, int n, BinaryPolynomial r) {
			int words = n >> 5, bits = n & 31;
			int length = a.yp + words + 1;
			for (int i = length - 1; i >= 0; i--) {
				int from = i - words;
				ulong pair = ((ulong)(from >= 0 ? Word(a, from) : 0u) << 32 | (from >= 1 ? Word(a, from - 1) : 0u)) << bits;
				r.B[i] = (uint)(pair >> 32);
			}
			while (length > 0 && r.B[length - 1] == 0)
				length--;
			r.yp = length;
		}

		/// <summary>Number of significant bits (0 for zero).</summary>
		internal static int M(BinaryPolynomial a) {
			for (int i = a.yp - 1; i >= 0; i--) {
				if (a.B[i] != 0) {
					int bits = 32;
					while ((a.B[i] >> (bits - 1)) == 0)
						bits--;
					return 32 * i + bits;
				}
			}
			return 0;
		}

		/// <summary>Whether bit is set.</summary>
		internal static bool i(BinaryPolynomial a, int bit) {
			return (Word(a, bit >> 5) >> (bit & 31) & 1) != 0;
		}

		/// <summary>Sets or clears bit, lengthening a when the bit lies past its words.</summary>
		internal static void R(BinaryPolynomial a, int bit, bool value) {
			int word = bit >> 5;
			while (a.yp <= word)
				a.B[a.yp++] = 0;
			if (value)
				a.B[word] |= 1u << (bit & 31);
			else
				a.B[word] &= ~(1u << (bit & 31));
		}

		/// <summary>a = 2^bit.</summary>
		internal static void S(BinaryPolynomial a, int bit) {
			a.yp = 0;
			R(a, bit, true);
		}

		/// <summary>Fills a with words random words.</summary>
		internal static void x(BinaryPolynomial a, int words) {
			byte[] bytes = new byte[4 * words];
			Random.GetBytes(bytes);
			Buffer.BlockCopy(bytes, 0, a.B, 0, bytes.Length);
			a.yp = words;
		}
	}
}
