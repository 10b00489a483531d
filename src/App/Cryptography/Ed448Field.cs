// The other half of Ed448Core: arithmetic in GF(p), p = 2^448 - 2^224 - 1, the X448 ladder (RFC 7748), the
// curve's constants (RFC 8032 5.2), the point types and the tables built from the base point on first use.
using System;

namespace App.Cryptography
{
	/// <summary>An element of GF(2^448 - 2^224 - 1) in sixteen 28-bit limbs, least significant first. Limbs are kept
	/// carried (at most 2^28); the value itself is brought below p only where it is encoded or tested.</summary>
	internal sealed class FieldElement
	{
		internal readonly uint[] limbs = new uint[16];
	}

	/// <summary>A point of Ed448 (x² + y² = 1 - 39081x²y²) in projective form: x = X/Z, y = Y/Z; Ta·Tb = X·Y/Z after doubling, decoding and
	/// SetFromAffine, work space in the addition.</summary>
	internal sealed class ExtendedPoint
	{
		internal FieldElement X = new FieldElement(), Y = new FieldElement(), Z = new FieldElement(), Ta = new FieldElement(), Tb = new FieldElement();
	}

	/// <summary>A point of the twisted curve -x² + y² = 1 - 39082x²y²: x = X/Z, y = Y/Z, and Ta·Tb = X·Y/Z.</summary>
	internal sealed class ProjectivePoint
	{
		internal FieldElement X = new FieldElement(), Y = new FieldElement(), Z = new FieldElement(), Ta = new FieldElement(), Tb = new FieldElement();
	}

	/// <summary>A twisted-curve point ready for addition: YMinusX = y - x, YPlusX = y + x, T2d = 2d·x·y (scaled by a common factor).</summary>
	internal sealed class TwistedPoint
	{
		internal FieldElement YMinusX = new FieldElement(), YPlusX = new FieldElement(), T2d = new FieldElement();
	}

	/// <summary>A twisted point with its own projective factor Z (2Z).</summary>
	internal sealed class PrecomputedPoint
	{
		internal TwistedPoint Point = new TwistedPoint();
		internal FieldElement Z = new FieldElement();
	}

	/// <summary>An affine Ed448 point: x in X, y in Y.</summary>
	internal sealed class AffinePoint
	{
		internal FieldElement X = new FieldElement(), Y = new FieldElement();
	}

	/// <summary>A modulus 2^(32(WordCount-1)+TopBits) - Subtrahend: WordCount words with TopBits bits used in the top one, and Subtrahend in its
	/// first SubtrahendLength words.</summary>
	internal sealed class ModulusInfo
	{
		internal uint TopBits;
		internal int WordCount;
		internal uint[] Subtrahend;
		internal int SubtrahendLength;
	}

	/// <summary>Ed448's tables, each built the first time it is needed: the group order (GroupOrder, Ed448Core.OrderHalvingTable), the base point's
	/// doublings 2^i·B (BaseDoublings) and the comb table of the twisted base point (CombTable, CombCount combs of CombTeeth teeth
	/// CombSpacing apart).</summary>
	internal static class ConstantTable
	{
		internal static ModulusInfo GroupOrder;
		internal static ExtendedPoint[] BaseDoublings;
		internal static TwistedPoint[] CombTable;
		internal static int CombCount = 5, CombTeeth = 5, CombSpacing = 18;
		static ExtendedPoint basePoint;
		static readonly object Sync = new object();

		/// <summary>The group order q = 2^446 - Subtrahend.</summary>
		internal static void EnsureGroupOrder()
		{
			if (GroupOrder == null)
			{
				GroupOrder = new ModulusInfo { TopBits = 30, WordCount = 14, Subtrahend = Ed448Core.Words("8335dc163bb124b65129c96fde933d8d723a70aadc873d6d54a7bb0d", 7), SubtrahendLength = 7 };
			}
		}

		/// <summary>The base point, checked to lie on the curve.</summary>
		internal static void EnsureBasePoint()
		{
			lock (Sync)
			{
				if (basePoint == null)
				{
					AffinePoint affine = new AffinePoint();
					Ed448Core.LoadBasePoint(affine);
					ExtendedPoint point = new ExtendedPoint();
					Ed448Core.SetFromAffine(ref point, affine);
					basePoint = point;
				}
			}
		}

		/// <summary>BaseDoublings[i] = 2^i·B for i below 448.</summary>
		internal static void EnsureBaseDoublings()
		{
			lock (Sync)
			{
				if (BaseDoublings != null)
				{
					return;
				}
				ExtendedPoint[] table = new ExtendedPoint[448];
				table[0] = new ExtendedPoint();
				Ed448Core.CopyExtended(ref table[0], basePoint);
				for (int i = 1; i < table.Length; i++)
				{
					table[i] = new ExtendedPoint();
					Ed448Core.CopyExtended(ref table[i], table[i - 1]);
					Ed448Core.DoubleExtended(table[i]);
				}
				BaseDoublings = table;
			}
		}

		/// <summary>
		/// The comb table: for comb k and index i (CombTeeth-1 bits), the twisted base point G times 2^(CombSpacing(CombTeeth-1+k·CombTeeth)) plus
		/// or minus 2^(CombSpacing(t+k·CombTeeth)) for each lower tooth t, plus where bit t of i is set, minus where it is clear; each entry
		/// scaled to a unit projective factor.
		/// </summary>
		internal static void EnsureCombTable()
		{
			lock (Sync)
			{
				if (CombTable != null)
				{
					return;
				}
				int half = 1 << (CombTeeth - 1);
				TwistedPoint[] table = new TwistedPoint[CombCount * half];
				ProjectivePoint walk = new ProjectivePoint();
				Ed448Core.ConvertToProjective(ref walk, basePoint);
				ProjectivePoint[] teeth = new ProjectivePoint[CombTeeth];
				PrecomputedPoint[] lower = new PrecomputedPoint[CombTeeth - 1];
				for (int comb = 0; comb < CombCount; comb++)
				{
					for (int tooth = 0; tooth < CombTeeth; tooth++)
					{
						teeth[tooth] = new ProjectivePoint();
						Ed448Core.CopyProjective(ref teeth[tooth], walk);
						if (tooth < CombTeeth - 1)
						{
							lower[tooth] = new PrecomputedPoint();
							Ed448Core.PrecomputeFromProjective(ref lower[tooth], walk);
						}
						for (int k = 0; k < CombSpacing; k++)
						{
							Ed448Core.DoubleProjective(walk);
						}
					}
					for (int index = 0; index < half; index++)
					{
						ProjectivePoint sum = new ProjectivePoint();
						Ed448Core.CopyProjective(ref sum, teeth[CombTeeth - 1]);
						for (int tooth = 0; tooth < CombTeeth - 1; tooth++)
						{
							if ((index >> tooth & 1) != 0)
							{
								Ed448Core.AddPrecomputedPoint(ref sum, lower[tooth]);
							}
							else
							{
								Ed448Core.AddPrecomputedPointAlt(ref sum, lower[tooth]);
							}
						}
						table[comb * half + index] = Ed448Core.Normalize(sum);
					}
				}
				CombTable = table;
			}
		}
	}

	internal sealed partial class Ed448Core
	{
		const uint LimbMask = 0x0FFFFFFF;
		/// <summary>p in limbs, and 2p (added before a subtraction so no limb goes below zero).</summary>
		static readonly uint[] PrimeLimbs = { LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask - 1, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask, LimbMask };
		static readonly uint[] TwicePrimeLimbs = { 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask - 2, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask, 2 * LimbMask };
		/// <summary>p - 2 (inversion) and (p - 3)/4 (inverse square root), in 32-bit words.</summary>
		static readonly uint[] InverseExponent = PrimeExponent(2, 0), InverseRootExponent = PrimeExponent(3, 2);

		/// <summary>The Ed448 base point (RFC 8032 5.2): x in BaseX, y in BaseY.</summary>
		internal static readonly FieldElement BaseX = FromHex("4f1970c66bed0ded221d15a622bf36da9e146570470f1767ea6de324a3d3a46412ae1af72ab66511433b80e18b00938e2626a82bc70cc05e");
		internal static readonly FieldElement BaseY = FromHex("693f46716eb6bc248876203756c9c7624bea73736ca3984087789c1e05a0c2d73ad3ff1ce67c39c4fdbd132c4ed7c8ad9808795bf230fa14");
		/// <summary>The halving table of the group order (see HalvingTable()).</summary>
		internal static readonly uint[] OrderHalvingTable = HalvingTable();

		/// <summary>A big-endian hex number as count 32-bit words, least significant first.</summary>
		internal static uint[] Words(string hex, int count)
		{
			uint[] words = new uint[count];
			for (int i = 0; i < hex.Length; i++)
			{
				int nibble = hex.Length - 1 - i;
				words[nibble / 8] |= (uint)Convert.ToInt32(hex.Substring(i, 1), 16) << (4 * (nibble % 8));
			}
			return words;
		}

		/// <summary>Zero in words 0-13, the group order q in words 14-27: HalveModulus adds the first half to an even
		/// value and the second to an odd one.</summary>
		internal static uint[] HalvingTable()
		{
			uint[] table = new uint[28];
			Array.Copy(Words("3fffffffffffffffffffffffffffffffffffffffffffffffffffffff7cca23e9c44edb49aed63690216cc2728dc58f552378c292ab5844f3", 14), 0, table, 14, 14);
			return table;
		}

		static uint[] PrimeExponent(uint subtract, int shift)
		{
			uint[] words = Words("fffffffffffffffffffffffffffffffffffffffffffffffffffffffeffffffffffffffffffffffffffffffffffffffffffffffffffffffff", 14);
			words[0] -= subtract;
			for (int i = 0; i < words.Length; i++)
			{
				words[i] = (uint)((words[i] | (ulong)(i + 1 < words.Length ? words[i + 1] : 0u) << 32) >> shift);
			}
			return words;
		}

		static FieldElement FromHex(string hex)
		{
			FieldElement element = new FieldElement();
			uint[] words = Words(hex, 14);
			byte[] bytes = new byte[56];
			Buffer.BlockCopy(words, 0, bytes, 0, 56);
			LoadLimbs(element.limbs, bytes);
			return element;
		}

		/// <summary>Reads 56 little-endian bytes into limbs, whatever their value.</summary>
		static void LoadLimbs(uint[] limbs, byte[] bytes)
		{
			for (int pair = 0; pair < 8; pair++)
			{
				ulong value = 0;
				for (int k = 6; k >= 0; k--)
				{
					value = value << 8 | bytes[7 * pair + k];
				}
				limbs[2 * pair] = (uint)value & LimbMask;
				limbs[2 * pair + 1] = (uint)(value >> 28);
			}
		}

		/// <summary>Carries the sums into limbs of 28 bits, folding any excess over 2^448 back in as 2^224 + 1.</summary>
		static void Carry(FieldElement target, ulong[] sums)
		{
			for (int pass = 0; pass < 3; pass++)
			{
				ulong carry = 0;
				for (int i = 0; i < 16; i++)
				{
					carry += sums[i];
					sums[i] = carry & LimbMask;
					carry >>= 28;
				}
				sums[0] += carry;
				sums[8] += carry;
			}
			for (int i = 0; i < 16; i++)
			{
				target.limbs[i] = (uint)sums[i];
			}
		}

		/// <summary>The value's limbs below p: carried once more, then p taken off when the value is not below it.</summary>
		static uint[] Canonical(FieldElement element)
		{
			uint[] carried = new uint[16], reduced = new uint[16];
			long carry = 0, borrow = 0;
			for (int i = 0; i < 16; i++)
			{
				carry += element.limbs[i];
				carried[i] = (uint)carry & LimbMask;
				carry >>= 28;
			}
			for (int i = 0; i < 16; i++)
			{
				borrow += (long)carried[i] - PrimeLimbs[i];
				reduced[i] = (uint)borrow & LimbMask;
				borrow >>= 28;
			}
			// borrow + carry is the sign of value - p: -1 keeps the carried value.
			uint keep = (uint)((borrow + carry) >> 63);
			for (int i = 0; i < 16; i++)
			{
				reduced[i] = (carried[i] & keep) | (reduced[i] & ~keep);
			}
			return reduced;
		}

		public static void Copy(ref FieldElement target, FieldElement source)
		{
			Array.Copy(source.limbs, target.limbs, 16);
		}

		public static void SetZero(FieldElement element)
		{
			Array.Clear(element.limbs, 0, 16);
		}

		public static void SetOne(FieldElement element)
		{
			SetZero(element);
			element.limbs[0] = 1;
		}

		public static void Add(ref FieldElement target, FieldElement left, FieldElement right)
		{
			ulong[] sums = new ulong[16];
			for (int i = 0; i < 16; i++)
			{
				sums[i] = (ulong)left.limbs[i] + right.limbs[i];
			}
			Carry(target, sums);
		}

		public static void Subtract(ref FieldElement target, FieldElement left, FieldElement right)
		{
			ulong[] sums = new ulong[16];
			for (int i = 0; i < 16; i++)
			{
				sums[i] = (ulong)left.limbs[i] + TwicePrimeLimbs[i] - right.limbs[i];
			}
			Carry(target, sums);
		}

		public static void Multiply(ref FieldElement target, FieldElement left, FieldElement right)
		{
			ulong[] product = new ulong[32];
			for (int i = 0; i < 16; i++)
			{
				ulong word = left.limbs[i];
				for (int k = 0; k < 16; k++)
				{
					product[i + k] += word * right.limbs[k];
				}
			}
			// 2^448 = 2^224 + 1 (mod p): from the top down, each high limb goes 448 bits down and 224 bits down.
			for (int i = 31; i >= 16; i--)
			{
				product[i - 16] += product[i];
				product[i - 8] += product[i];
			}
			ulong[] sums = new ulong[16];
			Array.Copy(product, sums, 16);
			Carry(target, sums);
		}

		public static void Square(ref FieldElement target, FieldElement source)
		{
			Multiply(ref target, source, source);
		}

		/// <summary>Multiplies by a small constant (below 2^32).</summary>
		public static void MultiplySmall(ref FieldElement target, FieldElement source, ulong factor)
		{
			ulong[] sums = new ulong[16];
			for (int i = 0; i < 16; i++)
			{
				sums[i] = source.limbs[i] * factor;
			}
			Carry(target, sums);
		}

		static void Power(ref FieldElement target, FieldElement source, uint[] exponent)
		{
			FieldElement result = new FieldElement();
			FieldElement basis = new FieldElement();
			Copy(ref basis, source);
			SetOne(result);
			for (int bit = 32 * exponent.Length - 1; bit >= 0; bit--)
			{
				Square(ref result, result);
				if ((exponent[bit >> 5] >> (bit & 31) & 1) != 0)
				{
					Multiply(ref result, result, basis);
				}
			}
			Copy(ref target, result);
		}

		/// <summary>1/source (0 for 0).</summary>
		public static void Invert(ref FieldElement target, FieldElement source)
		{
			Power(ref target, source, InverseExponent);
		}

		/// <summary>1/√source when source is a square (0 for 0).</summary>
		public static void InverseSqrt(ref FieldElement target, FieldElement source)
		{
			Power(ref target, source, InverseRootExponent);
		}

		public static void Negate(ref FieldElement target, FieldElement source)
		{
			FieldElement zero = new FieldElement();
			Subtract(ref target, zero, source);
		}

		/// <summary>Adds 1 when the low bit of flag is set (flag 1, or an all-ones mask).</summary>
		public static void AddLowBit(ref FieldElement target, uint flag)
		{
			ulong[] sums = new ulong[16];
			for (int i = 0; i < 16; i++)
			{
				sums[i] = target.limbs[i];
			}
			sums[0] += flag & 1u;
			Carry(target, sums);
		}

		/// <summary>Subtracts a small value.</summary>
		public static void SubtractSmall(ref FieldElement target, uint value)
		{
			ulong[] sums = new ulong[16];
			for (int i = 0; i < 16; i++)
			{
				sums[i] = (ulong)target.limbs[i] + TwicePrimeLimbs[i];
			}
			sums[0] -= value;
			Carry(target, sums);
		}

		/// <summary>Negates target when mask is all ones, leaves it when mask is 0, without branching.</summary>
		public static void ConditionalNegate(ref FieldElement target, uint mask)
		{
			FieldElement negated = new FieldElement();
			Negate(ref negated, target);
			uint select = (uint)-(int)(mask & 1u);
			for (int i = 0; i < 16; i++)
			{
				target.limbs[i] = (negated.limbs[i] & select) | (target.limbs[i] & ~select);
			}
		}

		/// <summary>Swaps first and second when the low bit of swap is set, without branching.</summary>
		public static void ConditionalSwap(ref FieldElement first, ref FieldElement second, int swap)
		{
			uint select = (uint)-(swap & 1);
			for (int i = 0; i < 16; i++)
			{
				uint difference = (first.limbs[i] ^ second.limbs[i]) & select;
				first.limbs[i] ^= difference;
				second.limbs[i] ^= difference;
			}
		}

		/// <summary>The low bit of the value (its sign in the encodings).</summary>
		public static int LowBit(FieldElement element)
		{
			return (int)(Canonical(element)[0] & 1u);
		}

		/// <summary>1 when the value is zero, else 0.</summary>
		public static int IsZero(FieldElement element)
		{
			uint bits = 0;
			foreach (uint limb in Canonical(element))
			{
				bits |= limb;
			}
			return (int)((bits - 1) >> 31);
		}

		/// <summary>Writes the value below p as 56 little-endian bytes.</summary>
		public static void Encode(byte[] output, FieldElement element)
		{
			uint[] limbs = Canonical(element);
			for (int pair = 0; pair < 8; pair++)
			{
				ulong value = limbs[2 * pair] | (ulong)limbs[2 * pair + 1] << 28;
				for (int k = 0; k < 7; k++)
				{
					output[7 * pair + k] = (byte)(value >> (8 * k));
				}
			}
		}

		/// <summary>Reads 56 little-endian bytes; false when they are not a value below p.</summary>
		public static bool Decode(ref FieldElement target, byte[] input)
		{
			LoadLimbs(target.limbs, input);
			long borrow = 0;
			for (int i = 0; i < 16; i++)
			{
				borrow += (long)target.limbs[i] - PrimeLimbs[i];
				borrow >>= 28;
			}
			return borrow < 0;
		}

		/// <summary>X448 (RFC 7748 5): the u-coordinate of scalar (clamped) times the point with u-coordinate point.</summary>
		public static void X448Ladder(byte[] scalar, byte[] point, byte[] output)
		{
			byte[] clamped = (byte[])scalar.Clone();
			clamped[0] &= 0xFC;
			clamped[55] |= 0x80;
			FieldElement x1 = new FieldElement(), x2 = new FieldElement(), z2 = new FieldElement(), x3 = new FieldElement(), z3 = new FieldElement();
			FieldElement sum = new FieldElement(), sumSquared = new FieldElement(), difference = new FieldElement(), differenceSquared = new FieldElement();
			FieldElement spread = new FieldElement(), cross = new FieldElement(), other = new FieldElement(), work = new FieldElement();
			LoadLimbs(x1.limbs, point);
			SetOne(x2);
			Copy(ref x3, x1);
			SetOne(z3);
			int swap = 0;
			for (int bit = 447; bit >= 0; bit--)
			{
				int set = clamped[bit >> 3] >> (bit & 7) & 1;
				swap ^= set;
				ConditionalSwap(ref x2, ref x3, swap);
				ConditionalSwap(ref z2, ref z3, swap);
				swap = set;
				Add(ref sum, x2, z2);
				Square(ref sumSquared, sum);
				Subtract(ref difference, x2, z2);
				Square(ref differenceSquared, difference);
				Subtract(ref spread, sumSquared, differenceSquared);
				Add(ref other, x3, z3);
				Subtract(ref work, x3, z3);
				Multiply(ref cross, work, sum);
				Multiply(ref work, other, difference);
				Add(ref other, cross, work);
				Square(ref x3, other);
				Subtract(ref other, cross, work);
				Square(ref other, other);
				Multiply(ref z3, x1, other);
				Multiply(ref x2, sumSquared, differenceSquared);
				MultiplySmall(ref work, spread, 39081uL);
				Add(ref work, sumSquared, work);
				Multiply(ref z2, spread, work);
			}
			ConditionalSwap(ref x2, ref x3, swap);
			ConditionalSwap(ref z2, ref z3, swap);
			Invert(ref z2, z2);
			Multiply(ref x2, x2, z2);
			Encode(output, x2);
		}

		/// <summary>The twisted point as a table entry: (y - x)/2, (y + x)/2, d·x·y.</summary>
		internal static TwistedPoint Normalize(ProjectivePoint point)
		{
			PrecomputedPoint entry = new PrecomputedPoint();
			PrecomputeFromProjective(ref entry, point);
			FieldElement inverse = new FieldElement();
			Invert(ref inverse, entry.Z);
			TwistedPoint result = new TwistedPoint();
			Multiply(ref result.YMinusX, entry.Point.YMinusX, inverse);
			Multiply(ref result.YPlusX, entry.Point.YPlusX, inverse);
			Multiply(ref result.T2d, entry.Point.T2d, inverse);
			return result;
		}
	}
}
