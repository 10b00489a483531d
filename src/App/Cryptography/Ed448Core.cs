/*
 * Scalar multiplication, point encoding and decoding, and multiword arithmetic modulo a
 * ModulusInfo, for an Edwards-form curve whose field elements encode to 56 bytes. X448 checks
 * whether the peer point is the fixed encoding 5 followed by zeros. If it is, X448 clamps the
 * scalar, sums base-point table entries through MultiplyBasePoint and encodes Y²/X². Any other
 * point goes to X448Ladder. Point helpers convert between ExtendedPoint, ProjectivePoint,
 * TwistedPoint and PrecomputedPoint, and most of them overwrite fields that later steps read, so
 * the order of statements matters. Scalar helpers load little-endian bytes into 32-bit words,
 * reduce them by folding high bits through the modulus's Subtrahend, and halve them with
 * OrderHalvingTable before signed-digit window or comb multiplication; the ConstantTable Ensure*
 * calls run before its tables are read.
 */
using System;
using System.Security.Cryptography;

namespace App.Cryptography
{
	internal sealed partial class Ed448Core
	{
		public static void X448(byte[] scalar, byte[] point, byte[] output)
		{
			ExtendedPoint result = new ExtendedPoint();
			FieldElement numerator = new FieldElement();
			FieldElement denominator = new FieldElement();
			FieldElement inverse = new FieldElement();
			// All three buffers must be exactly 56 bytes, and this check runs before any input
			// byte is read.
			if (scalar.Length != 56 || point.Length != 56 || output.Length != 56)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			bool isBasePoint = true;
			// The base-point test ORs bytes 1..55 together, so the loop always covers every byte
			// whatever its content; for example, point[0]=5 with point[10]=1 gives rest=1 and
			// takes the ladder path.
			if (point[0] == 5)
			{
				byte rest = 0;
				for (int i = 1; i <= 55; i++)
				{
					rest |= point[i];
				}
				if (rest != 0)
				{
					isBasePoint = false;
				}
			}
			else
			{
				isBasePoint = false;
			}
			if (isBasePoint)
			{
				// The scalar is copied before clamping, so the caller's array is not changed.
				// Example: a first byte of 0xFF becomes 0xFC, and a last byte of 0x00 becomes
				// 0x80.
				byte[] clamped = new byte[56];
				uint[] words = new uint[14];
				Array.Copy(scalar, 0, clamped, 0, clamped.Length);
				clamped[0] = (byte)(clamped[0] & 0xFC);
				clamped[55] = (byte)(clamped[55] | 0x80);
				// LoadScalar packs the 56 clamped bytes into 14 little-endian words, the exact
				// length MultiplyBasePoint demands.
				LoadScalar(ref words, clamped);
				MultiplyBasePoint(result, words);
				// The encoded coordinate is Y²/X², taken in affine form by inverting X² once and
				// multiplying, so no projective value is written out.
				Square(ref numerator, result.Y);
				Square(ref denominator, result.X);
				Invert(ref inverse, denominator);
				Multiply(ref denominator, numerator, inverse);
				Encode(output, denominator);
			}
			else
			{
				// The original scalar and point arrays are passed through unchanged, and output is
				// filled by X448Ladder.
				X448Ladder(scalar, point, output);
			}
		}

		/// <summary>
		/// Copies every coordinate of source into target; it does no curve
		/// addition.
		/// </summary>
		public static void CopyExtended(ref ExtendedPoint target, ExtendedPoint source)
		{
			Copy(ref target.X, source.X);
			Copy(ref target.Y, source.Y);
			Copy(ref target.Z, source.Z);
			Copy(ref target.Ta, source.Ta);
			Copy(ref target.Tb, source.Tb);
		}

		public static void CopyProjective(ref ProjectivePoint target, ProjectivePoint source)
		{
			// Ta and Tb are copied too, because the addition formulas read their product Ta·Tb as
			// the point's T value.
			Copy(ref target.X, source.X);
			Copy(ref target.Y, source.Y);
			Copy(ref target.Z, source.Z);
			Copy(ref target.Ta, source.Ta);
			Copy(ref target.Tb, source.Tb);
		}

		public static void CopyTwisted(ref TwistedPoint target, TwistedPoint source)
		{
			Copy(ref target.YMinusX, source.YMinusX);
			Copy(ref target.YPlusX, source.YPlusX);
			Copy(ref target.T2d, source.T2d);
		}

		public static void CopyPrecomputed(ref PrecomputedPoint target, PrecomputedPoint source)
		{
			CopyTwisted(ref target.Point, source.Point);
			Copy(ref target.Z, source.Z);
		}

		public static void ClearExtended(ExtendedPoint point)
		{
			// X=0, Y=1, Z=1 and T factors of zero make the Edwards neutral point (0,1), which
			// MultiplyBasePoint accumulates into.
			SetZero(point.X);
			SetOne(point.Y);
			SetOne(point.Z);
			SetZero(point.Ta);
			SetZero(point.Tb);
		}

		public static void ClearTwisted(TwistedPoint point)
		{
			// Every field is zeroed here, unlike ClearExtended; CopyOrClearPrecomputed and
			// CopyOrClearTwisted fall back to this when their index is out of range.
			SetZero(point.YMinusX);
			SetZero(point.YPlusX);
			SetZero(point.T2d);
		}

		public static void ClearPrecomputed(PrecomputedPoint point)
		{
			ClearTwisted(point.Point);
			SetZero(point.Z);
		}

		public static void SetFromAffine(ref ExtendedPoint target, AffinePoint affine)
		{
			// With Z=1, Ta=x and Tb=y, the product Ta·Tb equals x·y, matching the split-T form the
			// addition routines expect.
			Copy(ref target.X, affine.X);
			Copy(ref target.Y, affine.Y);
			SetOne(target.Z);
			Copy(ref target.Ta, affine.X);
			Copy(ref target.Tb, affine.Y);
		}

		public static void EncodePoint(byte[] output, ExtendedPoint point)
		{
			FieldElement x = new FieldElement();
			FieldElement y = new FieldElement();
			FieldElement inverse = new FieldElement();
			// Writes 57 bytes: 56 for the affine y, then one byte holding only the low bit of
			// affine x in bit 7.
			if (output.Length < 57)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			// A single inversion of Z gives both affine coordinates.
			Invert(ref inverse, point.Z);
			Multiply(ref x, point.X, inverse);
			Multiply(ref y, point.Y, inverse);
			Encode(output, y);
			// Example: if x is odd the last byte is 0x80, and if x is even it is 0x00; the lower
			// seven bits are always zero.
			output[56] = (byte)(LowBit(x) << 7 & 0xFF);
		}

		public static bool DecodePoint(ref ExtendedPoint point, byte[] input)
		{
			bool decoded;
			if (input.Length < 57)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			// Decode reports whether the 56 input bytes form a valid field element; on failure the
			// point is left partly written and false is returned.
			if (!Decode(ref point.Y, input))
			{
				decoded = false;
			}
			else
			{
				Square(ref point.Ta, point.Y);
				// Recovers x from y using the curve constant 39081: Tb = 39081·y² plus a correction
				// from AddLowBit, then Negate, SubtractSmall and the Invert inversion give the candidate Z = (y²
				// adjusted)/(denominator), and InverseSqrt takes its root.
				MultiplySmall(ref point.Tb, point.Ta, 39081uL);
				AddLowBit(ref point.Tb, 1u);
				Negate(ref point.Tb, point.Tb);
				SubtractSmall(ref point.Ta, 1u);
				Invert(ref point.Tb, point.Tb);
				Multiply(ref point.Z, point.Ta, point.Tb);
				InverseSqrt(ref point.Ta, point.Z);
				Multiply(ref point.X, point.Z, point.Ta);
				// The square root has two signs; if the low bit of the recovered x does not match
				// the top bit of byte 56, x is replaced by its negation via Negate.
				if (LowBit(point.X) != (input[56] & 0xFF) >> 7)
				{
					Negate(ref point.X, point.X);
				}
				// The decoded point is left in affine-style extended form with Z=1 and T split as
				// x·y, the same layout SetFromAffine produces.
				SetOne(point.Z);
				Copy(ref point.Ta, point.X);
				Copy(ref point.Tb, point.Y);
				decoded = true;
			}
			return decoded;
		}

		/// <summary>
		/// Adds an affine twisted point to a projective one in place; the order of the products
		/// matters because point.Y, point.X and point.Ta are overwritten and read again several
		/// lines later.
		/// </summary>
		public static void MixedAddAffine(ref ProjectivePoint point, TwistedPoint other)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			// temp1 receives (Y−X)·other.YMinusX, and point.Y then receives (X+Y)·other.YPlusX;
			// both need the old X and Y, so they come before point.X and point.Y are overwritten.
			Subtract(ref temp2, point.Y, point.X);
			Multiply(ref temp1, other.YMinusX, temp2);
			Add(ref temp2, point.X, point.Y);
			Multiply(ref point.Y, other.YPlusX, temp2);
			Multiply(ref temp2, point.Tb, point.Ta);
			Multiply(ref point.X, other.T2d, temp2);
			Add(ref point.Tb, temp1, point.Y);
			Subtract(ref point.Ta, point.Y, temp1);
			// At this point point.X holds T·T2d, so Z−X and X+Z mix the precomputed 2d term into
			// the denominators.
			Subtract(ref point.Y, point.Z, point.X);
			Add(ref temp1, point.X, point.Z);
			Multiply(ref point.Z, temp1, point.Y);
			Multiply(ref point.X, point.Y, point.Ta);
			Multiply(ref point.Y, temp1, point.Tb);
		}

		/// <summary>
		/// Same as MixedAddAffine with the roles of other.YMinusX and other.YPlusX swapped and the sum and
		/// difference of X and Z exchanged, which adds the negated point.
		/// </summary>
		public static void MixedAddAffineAlt(ref ProjectivePoint point, TwistedPoint other)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			Subtract(ref temp2, point.Y, point.X);
			Multiply(ref temp1, other.YPlusX, temp2);
			Add(ref temp2, point.X, point.Y);
			Multiply(ref point.Y, other.YMinusX, temp2);
			Multiply(ref temp2, point.Tb, point.Ta);
			Multiply(ref point.X, other.T2d, temp2);
			Add(ref point.Tb, temp1, point.Y);
			Subtract(ref point.Ta, point.Y, temp1);
			// Compared with MixedAddAffine, the Z+X and Z−X roles are exchanged here, with Z−X
			// going into temp1.
			Add(ref point.Y, point.X, point.Z);
			Subtract(ref temp1, point.Z, point.X);
			Multiply(ref point.Z, temp1, point.Y);
			Multiply(ref point.X, point.Y, point.Ta);
			Multiply(ref point.Y, temp1, point.Tb);
		}

		public static void AddPrecomputedPoint(ref ProjectivePoint point, PrecomputedPoint other)
		{
			FieldElement product = new FieldElement();
			// Scales point.Z by the precomputed factor other.Z first, so the following mixed addition can
			// treat the entry as affine.
			Multiply(ref product, point.Z, other.Z);
			Copy(ref point.Z, product);
			MixedAddAffine(ref point, other.Point);
		}

		public static void AddPrecomputedPointAlt(ref ProjectivePoint point, PrecomputedPoint other)
		{
			FieldElement product = new FieldElement();
			// Same Z pre-scaling as AddPrecomputedPoint, followed by the negating mixed addition.
			Multiply(ref product, point.Z, other.Z);
			Copy(ref point.Z, product);
			MixedAddAffineAlt(ref point, other.Point);
		}

		public static void DoubleProjective(ProjectivePoint point)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			// The doubling reads only X, Y and Z, so whatever Ta and Tb hold on entry does not
			// matter. It ends with Ta=(X+Y)²−(X²+Y²)=2XY and Tb=X²+Y² as the new T factors, while
			// Y²−X² feeds both Z and Y.
			Square(ref temp3, point.X);
			Square(ref temp1, point.Y);
			Add(ref point.Tb, temp3, temp1);
			Add(ref point.Ta, point.Y, point.X);
			Square(ref temp2, point.Ta);
			Subtract(ref point.Ta, temp2, point.Tb);
			Subtract(ref temp2, temp1, temp3);
			Square(ref point.X, point.Z);
			Add(ref point.Z, point.X, point.X);
			Subtract(ref temp1, point.Z, temp2);
			Multiply(ref point.Z, temp2, temp1);
			Multiply(ref point.X, temp1, point.Ta);
			Multiply(ref point.Y, temp2, point.Tb);
		}

		public static void DoubleExtended(ExtendedPoint point)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			// Same outline as DoubleProjective, but X²+Y² goes into Z and Y while Tb ends as
			// Y²−X². The two routines therefore produce different formulas and cannot be swapped
			// for each other.
			Square(ref temp3, point.X);
			Square(ref temp1, point.Y);
			Add(ref temp2, temp3, temp1);
			Add(ref point.Ta, point.Y, point.X);
			Square(ref point.Tb, point.Ta);
			Subtract(ref point.Ta, point.Tb, temp2);
			Subtract(ref point.Tb, temp1, temp3);
			Square(ref point.X, point.Z);
			Add(ref point.Z, point.X, point.X);
			Subtract(ref temp1, point.Z, temp2);
			Multiply(ref point.Z, temp2, temp1);
			Multiply(ref point.X, temp1, point.Ta);
			Multiply(ref point.Y, temp2, point.Tb);
		}

		public static void AddExtendedPoints(ref ExtendedPoint target, ExtendedPoint other)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			FieldElement temp4 = new FieldElement();
			FieldElement temp5 = new FieldElement();
			FieldElement temp6 = new FieldElement();
			FieldElement temp7 = new FieldElement();
			// With A=X1X2, B=Y1Y2, C=Z1Z2 and D=39081·A·B, the code sets Ta=C(C²+D), Tb=C(C²−D),
			// Z=(C²+D)(C²−D), Y=Tb(B−A) and X=Ta((X1+Y1)(X2+Y2)−A−B). Only X, Y and Z of other are
			// read.
			Multiply(ref temp1, target.X, other.X);
			Multiply(ref temp2, target.Y, other.Y);
			Multiply(ref temp3, target.Z, other.Z);
			Multiply(ref temp4, temp1, temp2);
			MultiplySmall(ref temp5, temp4, 39081uL);
			Square(ref temp4, temp3);
			Add(ref temp6, temp4, temp5);
			Subtract(ref temp7, temp4, temp5);
			Multiply(ref target.Ta, temp3, temp6);
			Multiply(ref target.Tb, temp3, temp7);
			Multiply(ref target.Z, temp6, temp7);
			Subtract(ref temp4, temp2, temp1);
			// target.X+target.Y is captured before target.Y is overwritten on the next line;
			// target.X itself is only replaced at the end.
			Add(ref temp5, target.X, target.Y);
			Multiply(ref target.Y, target.Tb, temp4);
			Add(ref temp4, other.X, other.Y);
			Multiply(ref temp3, temp5, temp4);
			Subtract(ref temp6, temp3, temp1);
			Subtract(ref temp3, temp6, temp2);
			Multiply(ref target.X, target.Ta, temp3);
		}

		public static void PrecomputeFromProjective(ref PrecomputedPoint target, ProjectivePoint source)
		{
			// Each entry stores Y−X, Y+X and a negated 2d·T, so MixedAddAffine needs only
			// multiplies and adds.
			Subtract(ref target.Point.YMinusX, source.Y, source.X);
			Add(ref target.Point.YPlusX, source.X, source.Y);
			Multiply(ref target.Point.T2d, source.Tb, source.Ta);
			// 78164 is twice 39081, folded into the precomputed product so addition does not need
			// a separate multiply by 2d; T2d then holds its negation via Negate.
			MultiplySmall(ref target.Z, target.Point.T2d, 78164uL);
			Negate(ref target.Point.T2d, target.Z);
			// target.Z served as scratch for the 78164 product above, so it can take 2·Z only
			// after T2d has been written.
			Add(ref target.Z, source.Z, source.Z);
		}

		public static void FinishProjective(ref ProjectivePoint target, PrecomputedPoint source)
		{
			// This reverses PrecomputeFromProjective: the sum of YPlusX and YMinusX gives 2Y and
			// their difference gives 2X. With stored Z=2Z0, it yields X=4XZ0, Y=4YZ0 and Z=4Z0²,
			// so X/Z and Y/Z equal the original ratios.
			Add(ref target.Tb, source.Point.YPlusX, source.Point.YMinusX);
			Subtract(ref target.Ta, source.Point.YPlusX, source.Point.YMinusX);
			Multiply(ref target.X, source.Z, target.Ta);
			Multiply(ref target.Y, source.Z, target.Tb);
			Square(ref target.Z, source.Z);
		}

		public static void SetFromTwisted(ref ProjectivePoint target, TwistedPoint source)
		{
			// Loads a comb entry directly as the starting accumulator, with Z=1 and the T factors
			// set to the new X and Y; the first comb digit uses this in place of an addition.
			Add(ref target.Y, source.YPlusX, source.YMinusX);
			Subtract(ref target.X, source.YPlusX, source.YMinusX);
			SetOne(target.Z);
			Copy(ref target.Ta, target.X);
			Copy(ref target.Tb, target.Y);
		}

		public static void ConvertToProjective(ref ProjectivePoint target, ExtendedPoint source)
		{
			Square(ref target.Y, source.Z);
			Square(ref target.Z, source.X);
			Subtract(ref target.Tb, target.Y, target.Z);
			Subtract(ref target.Z, source.Z, source.X);
			Multiply(ref target.Y, target.Z, source.Y);
			Subtract(ref target.Z, source.Z, source.Y);
			Multiply(ref target.X, target.Z, target.Y);
			Multiply(ref target.Ta, target.X, target.Tb);
			Multiply(ref target.Y, target.X, target.Ta);
			InverseSqrt(ref target.Ta, target.Y);
			Multiply(ref target.Tb, target.X, target.Ta);
			Square(ref target.X, target.Ta);
			Multiply(ref target.Ta, target.Y, target.X);
			Multiply(ref target.X, source.X, target.Tb);
			Multiply(ref target.Y, source.Y, target.Tb);
			// If Z is zero, negated becomes all-ones and AddLowBit adjusts Y under that mask; this
			// happens without branching, so timing does not depend on whether the input was at
			// infinity.
			int negated;
			int isZero = IsZero(target.Z);
			negated = -isZero;
			AddLowBit(ref target.Y, (uint)negated);
			SetOne(target.Z);
			Copy(ref target.Ta, target.X);
			Copy(ref target.Tb, target.Y);
		}

		public static bool ArePointsEqual(ProjectivePoint first, ProjectivePoint second)
		{
			FieldElement difference = new FieldElement();
			FieldElement right = new FieldElement();
			FieldElement left = new FieldElement();
			// Both cross-products are always computed and combined with &, so neither coordinate
			// test short-circuits the other. Ta and Tb are not compared.
			Multiply(ref left, second.Z, first.X);
			Multiply(ref right, first.Z, second.X);
			Subtract(ref difference, left, right);
			int secondMatch;
			int firstMatch = IsZero(difference);
			Multiply(ref left, second.Z, first.Y);
			Multiply(ref right, first.Z, second.Y);
			Subtract(ref difference, left, right);
			secondMatch = IsZero(difference);
			// Equality holds only when both cross-multiplied differences are zero, which compares
			// points without inverting Z.
			return !((firstMatch & secondMatch) == 0);
		}

		public static int IsOnCurve(AffinePoint affine)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			FieldElement temp4 = new FieldElement();
			// The residual is x²+y²−1+39081·x²·y². Example: the neutral point (0,1) gives
			// 0+1−1+0=0, a zero residual.
			Square(ref temp1, affine.Y);
			Square(ref temp3, affine.X);
			Add(ref temp4, temp3, temp1);
			SubtractSmall(ref temp4, 1u);
			MultiplySmall(ref temp2, temp3, 39081uL);
			Negate(ref temp3, temp2);
			Multiply(ref temp2, temp1, temp3);
			Subtract(ref temp1, temp4, temp2);
			// Returns IsZero of the curve-equation residual, which must be nonzero for a point on the
			// curve.
			return IsZero(temp1);
		}

		public static void LoadBasePoint(AffinePoint affine)
		{
			Copy(ref affine.X, BaseX);
			Copy(ref affine.Y, BaseY);
			if (IsOnCurve(affine) == 0)
			{
				// The fixed constants BaseX and BaseY must satisfy the curve equation; failure means the
				// constant table is corrupt.
				throw new CryptographicException("Should not happened.");
			}
		}

		public static int AddWithCarry(ref uint[] result, uint[] left, int length, uint[] right, int rightOffset, int rightLength, int mask)
		{
			// The first loop adds right words (from rightOffset) to left, masked: mask −1 includes
			// them and 0 skips them, without branching. The second loop only carries through the
			// rest of left. Example: left=[0xFFFFFFFF,0], right=[1], mask −1 gives [0,1] and carry
			// 0.
			int i = 0;
			ulong carry = 0uL;
			for (; i < rightLength; i++)
			{
				carry = carry + left[i] + (uint)((int)right[i + rightOffset] & mask);
				result[i] = (uint)carry;
				carry >>= 32;
			}
			for (; i < length; i++)
			{
				carry += left[i];
				result[i] = (uint)carry;
				carry >>= 32;
			}
			return (int)carry;
		}

		public static uint AddInPlace(ref uint[] target, uint[] addend, int length)
		{
			// Returns the carry out of the top word, either 0 or 1, for the caller to fold back
			// in.
			ulong carry = 0uL;
			for (int i = 0; i < length; i++)
			{
				carry = carry + target[i] + addend[i];
				target[i] = (uint)carry;
				carry >>= 32;
			}
			return (uint)carry;
		}

		public static uint SubtractWithBorrow(ref uint[] result, int offset, uint[] left, int length, uint[] right, int rightLength, int mask)
		{
			int i = 0;
			// The borrow is signed, so the arithmetic shift leaves 0 or −1. Example: left=[0],
			// right=[1], mask −1 stores 0xFFFFFFFF and returns 0xFFFFFFFF. Each index is read
			// before it is written, so result may be the same array as left when offset is 0.
			long borrow = 0L;
			for (; i < rightLength; i++)
			{
				borrow = borrow + left[i] - (uint)((int)right[i] & mask);
				result[offset + i] = (uint)borrow;
				borrow >>= 32;
			}
			for (; i < length; i++)
			{
				borrow += left[i];
				result[offset + i] = (uint)borrow;
				borrow >>= 32;
			}
			return (uint)borrow;
		}

		public static uint MultiplyAddWord(ref uint[] target, int offset, int length, uint[] source, int sourceLength, uint factor, uint carry)
		{
			ulong accumulator;
			int i = 0;
			if (sourceLength > length)
			{
				throw new CryptographicException("Should not happened.");
			}
			for (; i < sourceLength; i++)
			{
				// This cannot overflow: the maximum is (2³²−1)²+2·(2³²−1)=2⁶⁴−1, so a ulong holds
				// factor·word plus both addends.
				accumulator = (ulong)factor * source[i];
				accumulator += target[i + offset];
				accumulator += carry;
				target[i + offset] = (uint)accumulator;
				carry = (uint)(accumulator >> 32);
			}
			for (; i < length; i++)
			{
				accumulator = (ulong)carry + target[i + offset];
				target[i + offset] = (uint)accumulator;
				carry = (uint)(accumulator >> 32);
			}
			return carry;
		}

		public static void ReduceModulo(ref uint[] words, int length, uint overflow, ModulusInfo modulus)
		{
			// The overflow word must fit in the modulus's top-word bit width TopBits, otherwise the
			// two-pass fold could not absorb it.
			if (!(overflow < (uint)(1 << (int)modulus.TopBits)))
			{
				throw new CryptographicException("Should not happened.");
			}
			if (length < modulus.WordCount)
			{
				throw new CryptographicException("Should not happened.");
			}
			if (modulus.WordCount <= 0)
			{
				throw new CryptographicException("Should not happened.");
			}
			int index;
			// Working down from the top, each word above the modulus width is replaced by its
			// value times Subtrahend, added WordCount words lower. This treats bits at the modulus
			// width as worth Subtrahend times their lower weight.
			for (index = length; index >= modulus.WordCount; index--)
			{
				// Each top word is folded twice: the first pass handles bits above TopBits in the
				// current word, the second pulls in the bits from the next word or the overflow.
				for (int pass = 0; pass <= 1; pass++)
				{
					uint high = words[index - 1] >> (int)modulus.TopBits;
					words[index - 1] = words[index - 1] & ((1u << (int)modulus.TopBits) - 1u);
					if (modulus.TopBits > 0u && pass > 0)
					{
						if (index < length)
						{
							high |= words[index] << (32 - (int)modulus.TopBits);
							words[index] = 0u;
						}
						else
						{
							high |= overflow << (32 - (int)modulus.TopBits);
						}
					}
					// Any carry out of the fold window would lose bits, so a nonzero carry throws.
					uint carry = MultiplyAddWord(ref words, index - modulus.WordCount, modulus.WordCount, modulus.Subtrahend, modulus.SubtrahendLength, high, 0u);
					if (carry != 0u)
					{
						throw new CryptographicException("Should not happened.");
					}
				}
			}
			if (index + 1 != modulus.WordCount)
			{
				throw new CryptographicException("Should not happened.");
			}
			// A final conditional add of Subtrahend then subtraction masked by carryOut-1 brings the value
			// into range without branching on it.
			int carryOut = AddWithCarry(ref words, words, modulus.WordCount, modulus.Subtrahend, 0, modulus.SubtrahendLength, -1);
			if (modulus.TopBits != 0u)
			{
				// carryOut becomes the overflow above the modulus width: the add's carry shifted
				// into place, plus bits above TopBits in the top word. Those bits are then
				// cleared.
				carryOut = (int)(((long)(carryOut << (32 - (int)modulus.TopBits)) & 0xFFFFFFFFL) + (long)(words[modulus.WordCount - 1] >> (int)modulus.TopBits));
				words[modulus.WordCount - 1] = words[modulus.WordCount - 1] & ((1u << (int)modulus.TopBits) - 1u);
			}
			// The mask carryOut−1 decides the outcome. Example: carryOut 1 gives mask 0, so the
			// value plus Subtrahend is kept with its overflow dropped. carryOut 0 gives mask −1,
			// so Subtrahend is subtracted back and the original value returns.
			SubtractWithBorrow(ref words, 0, words, modulus.WordCount, modulus.Subtrahend, modulus.SubtrahendLength, carryOut - 1);
		}

		public static void ModularMultiply(ref uint[] result, int resultLength, uint[] left, int leftLength, uint[] right, int rightLength, ModulusInfo modulus, int accumulate)
		{
			if (resultLength < modulus.WordCount)
			{
				throw new CryptographicException("Should not happened.");
			}
			int workLength;
			if (leftLength > modulus.WordCount)
			{
				workLength = leftLength;
			}
			else
			{
				workLength = modulus.WordCount;
			}
			// The work buffer is one word longer than max(leftLength, WordCount), so shifting in
			// one word per step cannot drop bits. With accumulate it grows to resultLength so that
			// result fits.
			workLength++;
			if (workLength <= 0)
			{
				throw new CryptographicException("Should not happened.");
			}
			if (workLength < resultLength && accumulate != 0)
			{
				workLength = resultLength;
			}
			uint[] work = new uint[workLength];
			int i;
			for (i = 0; i < workLength; i++)
			{
				work[i] = 0u;
			}
			// Horner order: starting from the most significant word of right, each step shifts
			// work up one word, adds left·right[wordIndex], then reduces.
			for (int wordIndex = rightLength - 1; wordIndex >= 0; wordIndex--)
			{
				// A nonzero top word here would be shifted out, so the previous reduction must
				// have cleared it.
				if (work[workLength - 1] != 0u)
				{
					throw new CryptographicException("Should not happened.");
				}
				for (int k = workLength - 2; k >= 0; k--)
				{
					work[k + 1] = work[k];
				}
				work[0] = 0u;
				uint carry = MultiplyAddWord(ref work, 0, workLength, left, leftLength, right[wordIndex], 0u);
				if (carry != 0u)
				{
					throw new CryptographicException("Should not happened.");
				}
				ReduceModulo(ref work, workLength, carry, modulus);
			}
			// When accumulate is nonzero, the existing contents of result are added to the product
			// and reduced again.
			if (accumulate != 0)
			{
				uint carry = AddInPlace(ref work, result, resultLength);
				ReduceModulo(ref work, workLength, carry, modulus);
			}
			for (i = 0; i < workLength && i < resultLength; i++)
			{
				result[i] = work[i];
			}
			// Words beyond resultLength must already be zero after reduction; any remaining value
			// throws before the result is zero-padded.
			for (; i < workLength; i++)
			{
				if (work[i] != 0u)
				{
					throw new CryptographicException("Should not happened.");
				}
			}
			for (; i < resultLength; i++)
			{
				result[i] = 0u;
			}
		}

		public static void ModularMultiplyDefault(ref uint[] result, int resultLength, uint[] left, int leftLength, uint[] right, int rightLength, int accumulate)
		{
			// GroupOrder is built on first use, so callers need no setup.
			if (ConstantTable.GroupOrder == null)
			{
				ConstantTable.EnsureGroupOrder();
			}
			ModularMultiply(ref result, resultLength, left, leftLength, right, rightLength, ConstantTable.GroupOrder, accumulate);
		}

		public static uint LoadBytesIntoWords(ref uint[] words, byte[] bytes, ModulusInfo modulus)
		{
			int wordSize = 4;
			// byteCount is the modulus width in whole bytes. Example: WordCount 14 with TopBits 16
			// gives 56−2=54 bytes, and TopBits 0 gives 56.
			int byteCount = modulus.WordCount * wordSize;
			if (modulus.TopBits != 0u)
			{
				byteCount -= (int)(32uL - modulus.TopBits) / 8;
			}
			ulong accumulator = 0uL;
			for (int i = 0; i <= (byteCount >> 2) - 1; i++)
			{
				accumulator >>= 32;
				uint word = 0u;
				for (int k = 0; k < wordSize && wordSize * i + k < byteCount; k++)
				{
					word |= (bytes[wordSize * i + k] & 0xFFu) << (8 * k);
				}
				words[i] = word;
				accumulator += word;
				if (i < modulus.SubtrahendLength)
				{
					accumulator += modulus.Subtrahend[i];
				}
			}
			if (modulus.TopBits != 0u)
			{
				accumulator >>= (int)modulus.TopBits;
			}
			else
			{
				accumulator >>= 32;
			}
			// The accumulator now holds the overflow of value plus Subtrahend beyond the modulus
			// width. Example: an overflow of 1 makes the mask −1 and returns 0, while an overflow
			// of 0 returns 0xFFFFFFFF.
			long mask = (long)accumulator;
			mask = -mask;
			mask >>= 32;
			mask >>= 32;
			// Shifting by 32 twice moves the sign bit across all 64 bits, giving all-ones when the
			// loaded value plus Subtrahend overflowed the modulus width; the inverted mask is returned.
			return (uint)~mask;
		}

		public static uint LoadScalar(ref uint[] words, byte[] bytes)
		{
			// Loads 56 bytes against GroupOrder and returns the mask from LoadBytesIntoWords,
			// which X448 does not read.
			uint result = 0u;
			if (ConstantTable.GroupOrder == null)
			{
				ConstantTable.EnsureGroupOrder();
			}
			result = LoadBytesIntoWords(ref words, bytes, ConstantTable.GroupOrder);
			return result;
		}

		public static void ReadBytesReduced(ref uint[] words, byte[] bytes, int byteCount, ModulusInfo modulus)
		{
			int wordSize = 4;
			// Uses at least WordCount words so ReduceModulo has a full window. Example: 114 bytes
			// gives 29 words, and the loop reads each byte little-endian within its word.
			int wordCount = (byteCount + wordSize - 1) / wordSize;
			if (wordCount < modulus.WordCount)
			{
				wordCount = modulus.WordCount;
			}
			uint[] work = new uint[wordCount];
			int i;
			for (i = 0; i <= wordCount - 1; i++)
			{
				uint word = 0u;
				for (int k = 0; k < wordSize && wordSize * i + k < byteCount; k++)
				{
					word |= (bytes[wordSize * i + k] & 0xFFu) << (8 * k);
				}
				work[i] = word;
			}
			ReduceModulo(ref work, wordCount, 0u, modulus);
			for (i = 0; i < modulus.WordCount; i++)
			{
				words[i] = work[i];
			}
			for (; i < wordCount; i++)
			{
				if (work[i] != 0u)
				{
					throw new CryptographicException("Should not happened.");
				}
			}
		}

		public static void ReadBytesWithSize(ref uint[] words, byte[] bytes, int byteCount)
		{
			// Reduces an arbitrary-length byte string modulo GroupOrder, building GroupOrder first
			// if needed.
			if (ConstantTable.GroupOrder == null)
			{
				ConstantTable.EnsureGroupOrder();
			}
			ReadBytesReduced(ref words, bytes, byteCount, ConstantTable.GroupOrder);
		}

		public static void WriteWordsToBytes(ref byte[] bytes, uint[] words, int byteCount)
		{
			int wordSize = 4;
			// Writes byteCount>>2 words, least significant byte first. Example: 56 bytes writes
			// all 14 words.
			for (int i = 0; i <= (byteCount >> 2) - 1; i++)
			{
				for (int k = 0; k <= wordSize - 1; k++)
				{
					bytes[wordSize * i + k] = (byte)(words[i] >> (8 * k));
				}
			}
		}

		public static void NegateTwisted(TwistedPoint point, int mask)
		{
			// mask must be 0 or −1. With −1, Y−X and Y+X are swapped and T2d is negated, which
			// negates x; with 0, nothing changes.
			ConditionalSwap(ref point.YMinusX, ref point.YPlusX, -mask);
			ConditionalNegate(ref point.T2d, (uint)mask);
		}

		public static void NegatePrecomputed(PrecomputedPoint point, int mask)
		{
			// Negating x leaves Z unchanged, so only the twisted part is touched.
			NegateTwisted(point.Point, mask);
		}

		public static void CopyOrClearPrecomputed(PrecomputedPoint target, PrecomputedPoint[] table, int count, int index)
		{
			// An index at or past count yields a cleared entry instead of reading beyond the
			// table.
			if (index < count)
			{
				CopyPrecomputed(ref target, table[index]);
			}
			else
			{
				ClearPrecomputed(target);
			}
		}

		public static void CopyOrClearTwisted(TwistedPoint target, TwistedPoint[] table, int offset, int count, int index)
		{
			if (index < count)
			{
				CopyTwisted(ref target, table[offset + index]);
			}
			else
			{
				ClearTwisted(target);
			}
		}

		public static void MultiplyBasePoint(ExtendedPoint point, uint[] scalar)
		{
			// Exactly 14 words (448 bits) are required, since the table walk indexes one
			// BaseDoublings entry per bit.
			if (scalar.Length != 14)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			ConstantTable.EnsureBasePoint();
			ConstantTable.EnsureBaseDoublings();
			ClearExtended(point);
			int tableIndex = 0;
			for (int i = 0; i <= scalar.Length - 1; i++)
			{
				uint word = scalar[i];
				// Bit k of the scalar, counted from word 0 bit 0, adds BaseDoublings[k]. Example:
				// a first word of 0b101 adds entries 0 and 2.
				for (int bit = 0; bit <= 31; bit++)
				{
					if ((word & 1u) != 0u)
					{
						AddExtendedPoints(ref point, ConstantTable.BaseDoublings[tableIndex]);
					}
					word >>= 1;
					tableIndex++;
				}
			}
		}

		public static void HalveModulus(ref uint[] result, uint[] value, int length, uint[] modulus, int modulusLength)
		{
			if (modulusLength > length)
			{
				throw new CryptographicException("Should not happened.");
			}
			// mask is −1 for odd values and 0 for even ones. Even values add the first
			// modulusLength words of modulus, odd values add the next modulusLength words, and
			// then everything shifts right by one.
			int mask = -((int)value[0] & 1);
			uint carry = (uint)AddWithCarry(ref result, value, length, modulus, 0, modulusLength, ~mask);
			carry += (uint)AddWithCarry(ref result, result, length, modulus, modulusLength, modulusLength, mask);
			// The shift pulls each next word's low bit into bit 31, and the top word takes the
			// combined carry, so no bit is lost.
			for (int i = 0; i <= length - 1; i++)
			{
				result[i] = result[i] >> 1;
				if (i < length - 1)
				{
					result[i] = result[i] | result[i + 1] << 31;
				}
				else
				{
					result[i] = result[i] | carry << 31;
				}
			}
		}

		public static void ScalarMultiplyPoint(ref ProjectivePoint point, uint[] scalar)
		{
			ProjectivePoint doubled = new ProjectivePoint();
			PrecomputedPoint entry = new PrecomputedPoint();
			uint[] halved = new uint[14];
			uint[] modulus = new uint[28];
			// The halved scalar is recoded so that each 5-bit window w stands for the odd multiple
			// 2w−31.
			Array.Copy(OrderHalvingTable, 0, modulus, 0, 28);
			HalveModulus(ref halved, scalar, 14, modulus, 14);
			CopyProjective(ref doubled, point);
			DoubleProjective(doubled);
			PrecomputedPoint[] table = new PrecomputedPoint[16];
			for (int i = 0; i < 16; i++)
			{
				table[i] = new PrecomputedPoint();
			}
			PrecomputeFromProjective(ref entry, doubled);
			PrecomputeFromProjective(ref table[0], point);
			// table[0]=P, and repeatedly adding 2P gives table[i]=(2i+1)P for i up to 15. point is
			// modified here and then overwritten by FinishProjective.
			for (int i = 1; i <= 15; i++)
			{
				AddPrecomputedPoint(ref point, entry);
				PrecomputeFromProjective(ref table[i], point);
			}
			int bit = 445;
			// Windows start at bit 445 and step down by 5 to bit 0, giving 90 windows; the top
			// window holds bits 445–447 only.
			int digit = (int)(halved[bit / 32] >> (bit % 32)) & 0x1F;
			// If the window's top bit is 1, sign is 0 and the low 4 bits index the table directly.
			// Example: 19 gives index 3, or +7P. A window of 3 has sign −1, its bits flip to index
			// 12, and 25P is negated, giving −25P; both match 2w−31.
			int sign = (digit >> 4) - 1;
			digit ^= sign;
			CopyOrClearPrecomputed(entry, table, 16, digit & 0xF);
			NegatePrecomputed(entry, sign);
			FinishProjective(ref point, entry);
			for (bit -= 5; bit >= 0; bit -= 5)
			{
				for (int k = 0; k <= 4; k++)
				{
					DoubleProjective(point);
				}
				digit = (int)(halved[bit / 32] >> (bit % 32));
				// When bit%32≥27 the window runs into the next word, so its upper bits are merged
				// in. The bit/32<13 test keeps the read inside the 14 words.
				if (bit / 32 < 13 && bit % 32 >= 27)
				{
					digit ^= (int)(halved[bit / 32 + 1] << (32 - bit % 32));
				}
				digit &= 31;
				sign = (digit >> 4) - 1;
				digit ^= sign;
				CopyOrClearPrecomputed(entry, table, 16, digit & 0xF);
				NegatePrecomputed(entry, sign);
				AddPrecomputedPoint(ref point, entry);
			}
		}

		private static bool PrepareCombScalar(ref uint[] result, uint[] scalar, int bitCount)
		{
			int combs = ConstantTable.CombCount;
			int teeth = ConstantTable.CombTeeth;
			int spacing = ConstantTable.CombSpacing;
			bool prepared;
			// The comb layout must cover bitCount bits, and every dimension must be at least 1;
			// otherwise false is returned.
			if (combs * teeth * spacing < bitCount || combs < 1 || teeth < 1 || spacing < 1)
			{
				prepared = false;
			}
			else
			{
				int wordCount = (bitCount + 32 - 1) / 32;
				int length = wordCount;
				if (length < 14)
				{
					length = 14;
				}
				uint[] work = new uint[length];
				int i;
				for (i = 0; i < wordCount; i++)
				{
					work[i] = scalar[i];
				}
				// Bits at or above bitCount in the top word are cleared. Example: bitCount 446
				// gives 14 words, with word 13 kept to its low 30 bits.
				if (i > 0 && bitCount % 32 > 0)
				{
					work[i - 1] = work[i - 1] & ((1u << (bitCount % 32)) - 1u);
				}
				for (; i < length; i++)
				{
					work[i] = 0u;
				}
				HalveModulus(ref result, work, length, Ed448Core.OrderHalvingTable, 14);
				prepared = true;
			}
			return prepared;
		}

		public static bool TryScalarMultiply(ref ProjectivePoint point, uint[] scalar, int bitCount)
		{
			TwistedPoint entry = new TwistedPoint();
			ConstantTable.EnsureBasePoint();
			ConstantTable.EnsureCombTable();
			int combs = ConstantTable.CombCount;
			int teeth = ConstantTable.CombTeeth;
			int spacing = ConstantTable.CombSpacing;
			int wordCount = (bitCount + 32 - 1) / 32;
			// At least 14 words are allocated to match the length PrepareCombScalar halves into.
			if (wordCount < 14)
			{
				wordCount = 14;
			}
			uint[] prepared = new uint[wordCount];
			if (!PrepareCombScalar(ref prepared, scalar, bitCount))
			{
				return false;
			}
			if (teeth < 1)
			{
				throw new CryptographicException("Should not happened.");
			}
			for (int i = 0; i <= spacing - 1; i++)
			{
				if (i > 0)
				{
					DoubleProjective(point);
				}
				for (int comb = 0; comb <= combs - 1; comb++)
				{
					int digit = 0;
					for (int tooth = 0; tooth <= teeth - 1; tooth++)
					{
						// Example: spacing 4, teeth 3, comb 1 and i 0 read bits 15, 19 and 23.
						// Each later round i moves the bits down by one, and bits past the buffer
						// count as zero.
						int bit = spacing - 1 - i + tooth * spacing + comb * spacing * teeth;
						if (bit < wordCount * 32)
						{
							digit |= (int)((prepared[bit / 32] >> (bit % 32)) & 1u) << tooth;
						}
					}
					// Signed recoding as in ScalarMultiplyPoint: the top tooth bit chooses the
					// sign, and the other teeth−1 bits index this comb's block of 2^(teeth−1)
					// entries. The masked digit is always below that count, so an entry is copied.
					int sign = (digit >> (teeth - 1)) - 1;
					digit ^= sign;
					digit &= (1 << (teeth - 1)) - 1;
					CopyOrClearTwisted(entry, ConstantTable.CombTable, comb << (teeth - 1), 1 << (teeth - 1), digit);
					NegateTwisted(entry, sign);
					// The very first digit sets point through SetFromTwisted, so the point passed
					// in is ignored; every later digit is added.
					if (i > 0 || comb > 0)
					{
						MixedAddAffine(ref point, entry);
					}
					else
					{
						SetFromTwisted(ref point, entry);
					}
				}
			}
			return true;
		}
	}
}
