// The multi-precision word array BinaryFieldOps works on: a number (prime fields) or a polynomial over GF(2) (binary fields).
using System;
using System.Security.Cryptography;

namespace App.Cryptography {
	/// <summary>
	/// Unsigned number in 32-bit words, least significant first: Words holds the words, UsedWords how many are in use (0 marks the
	/// point at infinity for the curve code). Words past UsedWords are not read as part of the value.
	/// </summary>
	sealed class BinaryPolynomial {
		/// <summary>Room for a double-length product of the largest field (571 bits) and the words its reduction reads.</summary>
		const int Capacity = 72;
		/// <summary>A zero value of full capacity.</summary>
		internal static readonly BinaryPolynomial Zero = new BinaryPolynomial();
		static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
		internal uint[] Words = new uint[Capacity];
		internal int UsedWords;

		static uint Word(BinaryPolynomial a, int index) {
			return index < a.UsedWords ? a.Words[index] : 0u;
		}

		/// <summary>r = a + b.</summary>
		internal static void Add(BinaryPolynomial a, BinaryPolynomial b, BinaryPolynomial r) {
			int length = Math.Max(a.UsedWords, b.UsedWords);
			ulong carry = 0;
			for (int i = 0; i < length; i++) {
				carry += (ulong)Word(a, i) + Word(b, i);
				r.Words[i] = (uint)carry;
				carry >>= 32;
			}
			if (carry != 0)
				r.Words[length++] = (uint)carry;
			r.UsedWords = length;
		}

		/// <summary>r = a - b, for a not below b.</summary>
		internal static void Subtract(BinaryPolynomial a, BinaryPolynomial b, BinaryPolynomial r) {
			int length = Math.Max(a.UsedWords, b.UsedWords);
			long borrow = 0;
			for (int i = 0; i < length; i++) {
				borrow += (long)Word(a, i) - Word(b, i);
				r.Words[i] = (uint)borrow;
				borrow >>= 32;
			}
			r.UsedWords = length;
		}

		/// <summary>a = a + 1.</summary>
		internal static void Increment(BinaryPolynomial a) {
			int i = 0;
			while (i < a.UsedWords && ++a.Words[i] == 0)
				i++;
			if (i == a.UsedWords)
				a.Words[a.UsedWords++] = 1;
		}

		/// <summary>a ≥ b as numbers, whatever their lengths.</summary>
		internal static bool GreaterOrEqual(BinaryPolynomial a, BinaryPolynomial b) {
			for (int i = Math.Max(a.UsedWords, b.UsedWords) - 1; i >= 0; i--) {
				uint left = Word(a, i), right = Word(b, i);
				if (left != right)
					return left > right;
			}
			return true;
		}

		/// <summary>Copies a's words and length into r.</summary>
		internal static void Copy(ref BinaryPolynomial r, BinaryPolynomial a) {
			if (r == a)
				return;
			Array.Copy(a.Words, 0, r.Words, 0, a.UsedWords);
			r.UsedWords = a.UsedWords;
		}

		/// <summary>r = a · b, in a.UsedWords + b.UsedWords words.</summary>
		internal static void Multiply(BinaryPolynomial a, BinaryPolynomial b, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).Multiply(ToNumber(b)), a.UsedWords + b.UsedWords, r);
		}

		static BigNumber ToNumber(BinaryPolynomial a) {
			return new BigNumber(1, BinaryFieldOps.ToBytes(a));
		}

		/// <summary>Sets r to a number that fits in words words.</summary>
		static void FromNumber(BigNumber number, int words, BinaryPolynomial r) {
			byte[] bytes = number.ToByteArray();
			r.UsedWords = words;
			Array.Clear(r.Words, 0, r.UsedWords);
			for (int i = 0; i < bytes.Length && i < 4 * r.UsedWords; i++)
				r.Words[i / 4] |= (uint)bytes[bytes.Length - 1 - i] << (8 * (i % 4));
		}

		/// <summary>r = a mod m.</summary>
		internal static void Mod(BinaryPolynomial a, BinaryPolynomial m, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).Mod(ToNumber(m)), m.UsedWords, r);
		}

		/// <summary>r = a^e mod m.</summary>
		internal static void ModPow(BinaryPolynomial a, BinaryPolynomial e, BinaryPolynomial m, ref BinaryPolynomial r) {
			FromNumber(ToNumber(a).ModPow(ToNumber(e), ToNumber(m)), m.UsedWords, r);
		}

		/// <summary>a = a &lt;&lt; 1, growing by a word when a bit leaves the top.</summary>
		internal static void ShiftLeftOne(BinaryPolynomial a) {
			uint carry = 0;
			for (int i = 0; i < a.UsedWords; i++) {
				uint word = a.Words[i];
				a.Words[i] = word << 1 | carry;
				carry = word >> 31;
			}
			if (carry != 0)
				a.Words[a.UsedWords++] = carry;
		}

		/// <summary>a = a &gt;&gt; n.</summary>
		internal static void ShiftRight(BinaryPolynomial a, int n) {
			int words = n >> 5, bits = n & 31;
			for (int i = 0; i < a.UsedWords; i++) {
				ulong pair = (ulong)Word(a, i + words) | (ulong)Word(a, i + words + 1) << 32;
				a.Words[i] = (uint)(pair >> bits);
			}
		}

		/// <summary>a = a &gt;&gt; 1.</summary>
		internal static void ShiftRightOne(BinaryPolynomial a) {
			ShiftRight(a, 1);
		}

		/// <summary>r = a &lt;&lt; n, in as many words as its top bit needs.</summary>
		internal static void ShiftLeft(BinaryPolynomial a, int n, BinaryPolynomial r) {
			int words = n >> 5, bits = n & 31;
			int length = a.UsedWords + words + 1;
			for (int i = length - 1; i >= 0; i--) {
				int from = i - words;
				ulong pair = ((ulong)(from >= 0 ? Word(a, from) : 0u) << 32 | (from >= 1 ? Word(a, from - 1) : 0u)) << bits;
				r.Words[i] = (uint)(pair >> 32);
			}
			while (length > 0 && r.Words[length - 1] == 0)
				length--;
			r.UsedWords = length;
		}

		/// <summary>Number of significant bits (0 for zero).</summary>
		internal static int BitLength(BinaryPolynomial a) {
			for (int i = a.UsedWords - 1; i >= 0; i--) {
				if (a.Words[i] != 0) {
					int bits = 32;
					while ((a.Words[i] >> (bits - 1)) == 0)
						bits--;
					return 32 * i + bits;
				}
			}
			return 0;
		}

		/// <summary>Whether bit is set.</summary>
		internal static bool TestBit(BinaryPolynomial a, int bit) {
			return (Word(a, bit >> 5) >> (bit & 31) & 1) != 0;
		}

		/// <summary>Sets or clears bit, lengthening a when the bit lies past its words.</summary>
		internal static void SetBit(BinaryPolynomial a, int bit, bool value) {
			int word = bit >> 5;
			while (a.UsedWords <= word)
				a.Words[a.UsedWords++] = 0;
			if (value)
				a.Words[word] |= 1u << (bit & 31);
			else
				a.Words[word] &= ~(1u << (bit & 31));
		}

		/// <summary>a = 2^bit.</summary>
		internal static void SetPowerOfTwo(BinaryPolynomial a, int bit) {
			a.UsedWords = 0;
			SetBit(a, bit, true);
		}

		/// <summary>Fills a with words random words.</summary>
		internal static void Randomize(BinaryPolynomial a, int words) {
			byte[] bytes = new byte[4 * words];
			Random.GetBytes(bytes);
			Buffer.BlockCopy(bytes, 0, a.Words, 0, bytes.Length);
			a.UsedWords = words;
		}
	}
}
