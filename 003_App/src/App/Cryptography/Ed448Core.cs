using System;
using System.Security.Cryptography;

namespace App.Cryptography
{
	internal sealed partial class Ed448Core
	{
		public static void Sign(byte[] scalar, byte[] point, byte[] output)
		{
			ExtendedPoint result = new ExtendedPoint();
			FieldElement numerator = new FieldElement();
			FieldElement denominator = new FieldElement();
			FieldElement inverse = new FieldElement();
			// Every buffer is 56 bytes (448 bits); any other length is rejected before any
			// arithmetic runs.
			bool lengthsValid = scalar.Length == 56 && point.Length == 56 && output.Length == 56;
			if (!lengthsValid)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			// The point counts as the fixed base only when it is the byte 5 followed by 55 zero
			// bytes; the OR-fold reads all 55 bytes whatever their values, and any nonzero byte
			// sends the call to the general path.
			bool isBasePoint = true;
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
				byte[] clamped = new byte[56];
				uint[] words = new uint[14];
				Array.Copy(scalar, 0, clamped, 0, clamped.Length);
				// Clamping clears the two low bits, making the scalar a multiple of 4, and sets
				// the top bit of the last byte, so the leading bit is fixed at bit 447 whatever
				// key bytes come in.
				clamped[0] = (byte)(clamped[0] & 0xFC);
				clamped[55] = (byte)(clamped[55] | 0x80);
				// The flag returned by LoadScalar is ignored; the clamped words go straight into
				// the table-driven multiply.
				LoadScalar(ref words, clamped);
				ApplyScalarBits(result, words);
				// The encoded coordinate is O²/u², taken in affine form by inverting u² once and
				// multiplying, so no projective value is written out.
				Xl(ref numerator, result.O);
				Xl(ref denominator, result.u);
				XJ(ref inverse, denominator);
				j(ref denominator, numerator, inverse);
				XB(output, denominator);
			}
			else
			{
				z(scalar, point, output);
			}
		}

		/// <summary>
		/// Despite the name, this copies every coordinate of source into target; it does no curve
		/// addition.
		/// </summary>
		public static void AddExtended(ref ExtendedPoint target, ExtendedPoint source)
		{
			XX(ref target.u, source.u);
			XX(ref target.O, source.O);
			XX(ref target.I, source.I);
			XX(ref target.l, source.l);
			XX(ref target.n, source.n);
		}

		public static void AddProjective(ref ProjectivePoint target, ProjectivePoint source)
		{
			XX(ref target.o, source.o);
			XX(ref target.C, source.C);
			XX(ref target.W, source.W);
			XX(ref target.H, source.H);
			XX(ref target.J, source.J);
		}

		public static void AddTwisted(ref TwistedPoint target, TwistedPoint source)
		{
			XX(ref target.J, source.J);
			XX(ref target.t, source.t);
			XX(ref target.R, source.R);
		}

		public static void AddPrecomputed(ref PrecomputedPoint target, PrecomputedPoint source)
		{
			AddTwisted(ref target.C, source.C);
			XX(ref target.wa, source.wa);
		}

		public static void ClearExtended(ExtendedPoint point)
		{
			U(point.u);
			OC(point.O);
			OC(point.I);
			U(point.l);
			U(point.n);
		}

		public static void ClearTwisted(TwistedPoint point)
		{
			U(point.J);
			U(point.t);
			U(point.R);
		}

		public static void ClearPrecomputed(PrecomputedPoint point)
		{
			ClearTwisted(point.C);
			U(point.wa);
		}

		public static void SetFromReduction(ref ExtendedPoint target, ReductionState state)
		{
			XX(ref target.u, state.M);
			XX(ref target.O, state.u);
			OC(target.I);
			XX(ref target.l, state.M);
			XX(ref target.n, state.u);
		}

		public static void EncodePoint(byte[] output, ExtendedPoint point)
		{
			FieldElement x = new FieldElement();
			FieldElement y = new FieldElement();
			FieldElement inverse = new FieldElement();
			// Output needs 57 bytes: 56 for y and a final byte whose top bit carries the sign (low
			// bit) of x.
			bool valid = output.Length >= 57;
			if (!valid)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			XJ(ref inverse, point.I);
			j(ref x, point.u, inverse);
			j(ref y, point.O, inverse);
			XB(output, y);
			// Only bit 7 of the last byte is used; the other seven bits are always written as
			// zero.
			output[56] = (byte)(Od(x) << 7 & 0xFF);
		}

		public static bool DecodePoint(ref ExtendedPoint point, byte[] input)
		{
			bool decoded;
			bool valid = input.Length >= 57;
			if (!valid)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			// Xd reports whether the 56 input bytes form a valid field element; on failure the
			// point is left partly written and false is returned.
			valid = Xd(ref point.O, input);
			if (!valid)
			{
				decoded = false;
			}
			else
			{
				Xl(ref point.l, point.O);
				// Recovers x from y using the curve constant 39081: n = 39081·y² plus a correction
				// from XO, then Xp, Xf and the XJ inversion give the candidate I = (y²
				// adjusted)/(denominator), and XU takes its root.
				y(ref point.n, point.l, 39081uL);
				XO(ref point.n, 1u);
				Xp(ref point.n, point.n);
				Xf(ref point.l, 1u);
				XJ(ref point.n, point.n);
				j(ref point.I, point.l, point.n);
				XU(ref point.l, point.I);
				j(ref point.u, point.I, point.l);
				// The square root has two signs; if the low bit of the recovered x does not match
				// the top bit of byte 56, x is replaced by its negation via Xp.
				valid = Od(point.u) == (input[56] & 0xFF) >> 7;
				if (!valid)
				{
					Xp(ref point.u, point.u);
				}
				OC(point.I);
				XX(ref point.l, point.u);
				XX(ref point.n, point.O);
				decoded = true;
			}
			return decoded;
		}

		/// <summary>
		/// Adds an affine twisted point to a projective one in place; the order of the products
		/// matters because point.C, point.o and point.H are overwritten and read again several
		/// lines later.
		/// </summary>
		public static void MixedAddAffine(ref ProjectivePoint point, TwistedPoint other)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			q(ref temp2, point.C, point.o);
			j(ref temp1, other.J, temp2);
			a(ref temp2, point.o, point.C);
			j(ref point.C, other.t, temp2);
			j(ref temp2, point.J, point.H);
			j(ref point.o, other.R, temp2);
			a(ref point.J, temp1, point.C);
			q(ref point.H, point.C, temp1);
			q(ref point.C, point.W, point.o);
			a(ref temp1, point.o, point.W);
			j(ref point.W, temp1, point.C);
			j(ref point.o, point.C, point.H);
			j(ref point.C, temp1, point.J);
		}

		/// <summary>
		/// Same as MixedAddAffine with the roles of other.J and other.t swapped and the sum and
		/// difference of o and W exchanged, which adds the negated point.
		/// </summary>
		public static void MixedAddAffineAlt(ref ProjectivePoint point, TwistedPoint other)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			q(ref temp2, point.C, point.o);
			j(ref temp1, other.t, temp2);
			a(ref temp2, point.o, point.C);
			j(ref point.C, other.J, temp2);
			j(ref temp2, point.J, point.H);
			j(ref point.o, other.R, temp2);
			a(ref point.J, temp1, point.C);
			q(ref point.H, point.C, temp1);
			a(ref point.C, point.o, point.W);
			q(ref temp1, point.W, point.o);
			j(ref point.W, temp1, point.C);
			j(ref point.o, point.C, point.H);
			j(ref point.C, temp1, point.J);
		}

		public static void AddPrecomputedPoint(ref ProjectivePoint point, PrecomputedPoint other)
		{
			FieldElement product = new FieldElement();
			// Scales W by the precomputed wa factor first, so the following mixed addition can
			// treat the entry as affine.
			j(ref product, point.W, other.wa);
			XX(ref point.W, product);
			MixedAddAffine(ref point, other.C);
		}

		public static void AddPrecomputedPointAlt(ref ProjectivePoint point, PrecomputedPoint other)
		{
			FieldElement product = new FieldElement();
			j(ref product, point.W, other.wa);
			XX(ref point.W, product);
			MixedAddAffineAlt(ref point, other.C);
		}

		public static void DoubleProjective(ProjectivePoint point)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			Xl(ref temp3, point.o);
			Xl(ref temp1, point.C);
			a(ref point.J, temp3, temp1);
			a(ref point.H, point.C, point.o);
			Xl(ref temp2, point.H);
			q(ref point.H, temp2, point.J);
			q(ref temp2, temp1, temp3);
			Xl(ref point.o, point.W);
			a(ref point.W, point.o, point.o);
			q(ref temp1, point.W, temp2);
			j(ref point.W, temp2, temp1);
			j(ref point.o, temp1, point.H);
			j(ref point.C, temp2, point.J);
		}

		public static void DoubleExtended(ExtendedPoint point)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			Xl(ref temp3, point.u);
			Xl(ref temp1, point.O);
			a(ref temp2, temp3, temp1);
			a(ref point.l, point.O, point.u);
			Xl(ref point.n, point.l);
			q(ref point.l, point.n, temp2);
			q(ref point.n, temp1, temp3);
			Xl(ref point.u, point.I);
			a(ref point.I, point.u, point.u);
			q(ref temp1, point.I, temp2);
			j(ref point.I, temp2, temp1);
			j(ref point.u, temp1, point.l);
			j(ref point.O, temp2, point.n);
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
			j(ref temp1, target.u, other.u);
			j(ref temp2, target.O, other.O);
			j(ref temp3, target.I, other.I);
			j(ref temp4, temp1, temp2);
			// 39081 is the curve constant d applied to the product x1·x2·y1·y2 in the unified
			// addition law; the same formula also serves for doubling.
			y(ref temp5, temp4, 39081uL);
			Xl(ref temp4, temp3);
			a(ref temp6, temp4, temp5);
			q(ref temp7, temp4, temp5);
			j(ref target.l, temp3, temp6);
			j(ref target.n, temp3, temp7);
			j(ref target.I, temp6, temp7);
			q(ref temp4, temp2, temp1);
			a(ref temp5, target.u, target.O);
			j(ref target.O, target.n, temp4);
			a(ref temp4, other.u, other.O);
			j(ref temp3, temp5, temp4);
			q(ref temp6, temp3, temp1);
			q(ref temp3, temp6, temp2);
			j(ref target.u, target.l, temp3);
		}

		public static void PrecomputeFromProjective(ref PrecomputedPoint target, ProjectivePoint source)
		{
			q(ref target.C.J, source.C, source.o);
			a(ref target.C.t, source.o, source.C);
			j(ref target.C.R, source.J, source.H);
			// 78164 is twice 39081, folded into the precomputed product so addition does not need
			// a separate multiply by 2d; R then holds its negation via Xp.
			y(ref target.wa, target.C.R, 78164uL);
			Xp(ref target.C.R, target.wa);
			a(ref target.wa, source.W, source.W);
		}

		public static void FinishProjective(ref ProjectivePoint target, PrecomputedPoint source)
		{
			a(ref target.J, source.C.t, source.C.J);
			q(ref target.H, source.C.t, source.C.J);
			j(ref target.o, source.wa, target.H);
			j(ref target.C, source.wa, target.J);
			Xl(ref target.W, source.wa);
		}

		public static void AddTwistedPoint(ref ProjectivePoint target, TwistedPoint source)
		{
			a(ref target.C, source.t, source.J);
			q(ref target.o, source.t, source.J);
			OC(target.W);
			XX(ref target.H, target.o);
			XX(ref target.J, target.C);
		}

		public static void ConvertToProjective(ref ProjectivePoint target, ExtendedPoint source)
		{
			Xl(ref target.C, source.I);
			Xl(ref target.W, source.u);
			q(ref target.J, target.C, target.W);
			q(ref target.W, source.I, source.u);
			j(ref target.C, target.W, source.O);
			q(ref target.W, source.I, source.O);
			j(ref target.o, target.W, target.C);
			j(ref target.H, target.o, target.J);
			j(ref target.C, target.o, target.H);
			XU(ref target.H, target.C);
			j(ref target.J, target.o, target.H);
			Xl(ref target.o, target.H);
			j(ref target.H, target.C, target.o);
			j(ref target.o, source.u, target.J);
			j(ref target.C, source.O, target.J);
			// If W is zero, negated becomes all-ones and XO adjusts C under that mask; this
			// happens without branching, so timing does not depend on whether the input was at
			// infinity.
			int negated;
			int isZero = OG(target.W);
			negated = -isZero;
			XO(ref target.C, (uint)negated);
			OC(target.W);
			XX(ref target.H, target.o);
			XX(ref target.J, target.C);
		}

		public static bool ArePointsEqual(ProjectivePoint first, ProjectivePoint second)
		{
			FieldElement difference = new FieldElement();
			FieldElement right = new FieldElement();
			FieldElement left = new FieldElement();
			j(ref left, second.W, first.o);
			j(ref right, first.W, second.o);
			q(ref difference, left, right);
			int secondMatch;
			int firstMatch = OG(difference);
			j(ref left, second.W, first.C);
			j(ref right, first.W, second.C);
			q(ref difference, left, right);
			secondMatch = OG(difference);
			// Equality holds only when both cross-multiplied differences are zero, which compares
			// points without inverting W.
			bool equal = !((firstMatch & secondMatch) == 0);
			return equal;
		}

		public static int ComputeReduction(ReductionState state)
		{
			FieldElement temp1 = new FieldElement();
			FieldElement temp2 = new FieldElement();
			FieldElement temp3 = new FieldElement();
			FieldElement temp4 = new FieldElement();
			Xl(ref temp1, state.u);
			Xl(ref temp3, state.M);
			a(ref temp4, temp3, temp1);
			Xf(ref temp4, 1u);
			y(ref temp2, temp3, 39081uL);
			Xp(ref temp3, temp2);
			j(ref temp2, temp1, temp3);
			q(ref temp1, temp4, temp2);
			// Returns OG of the curve-equation residual, which must be nonzero for a point on the
			// curve.
			int result = OG(temp1);
			return result;
		}

		public static void ValidateReduction(ReductionState state)
		{
			XX(ref state.M, xf);
			XX(ref state.u, xg);
			bool valid = !(ComputeReduction(state) == 0);
			if (!valid)
			{
				// The fixed constants xf and xg must satisfy the curve equation; failure means the
				// constant table is corrupt.
				throw new CryptographicException("Should not happened.");
			}
		}

		public static int AddWithCarry(ref uint[] result, uint[] left, int length, uint[] right, int rightOffset, int rightLength, int mask)
		{
			int i = 0;
			ulong carry = 0uL;
			for (; i < rightLength; i++)
			{
				// mask is either 0 or -1 so right can be added or ignored without a branch; e.g.
				// mask 0 turns the call into a copy of left with carry propagation.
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
			long borrow = 0L;
			for (; i < rightLength; i++)
			{
				// borrow is signed and shifted arithmetically, so a negative partial result
				// carries -1 into the next word.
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
			// The overflow word must fit in the modulus's top-word bit width M, otherwise the
			// two-pass fold could not absorb it.
			if (!(overflow < (uint)(1 << (int)modulus.M)))
			{
				throw new CryptographicException("Should not happened.");
			}
			if (length < modulus.c)
			{
				throw new CryptographicException("Should not happened.");
			}
			if (modulus.c <= 0)
			{
				throw new CryptographicException("Should not happened.");
			}
			int index;
			for (index = length; index >= modulus.c; index--)
			{
				// Each top word is folded twice: the first pass handles bits above M in the
				// current word, the second pulls in the bits from the next word or the overflow.
				for (int pass = 0; pass <= 1; pass++)
				{
					uint high = words[index - 1] >> (int)modulus.M;
					words[index - 1] = words[index - 1] & ((1u << (int)modulus.M) - 1u);
					if (modulus.M > 0u && pass > 0)
					{
						if (index < length)
						{
							high |= words[index] << (32 - (int)modulus.M);
							words[index] = 0u;
						}
						else
						{
							high |= overflow << (32 - (int)modulus.M);
						}
					}
					uint carry = MultiplyAddWord(ref words, index - modulus.c, modulus.c, modulus.f, modulus.l, high, 0u);
					if (carry != 0u)
					{
						throw new CryptographicException("Should not happened.");
					}
				}
			}
			if (index + 1 != modulus.c)
			{
				throw new CryptographicException("Should not happened.");
			}
			// A final conditional add of f then subtraction masked by carryOut-1 brings the value
			// into range without branching on it.
			int carryOut = AddWithCarry(ref words, words, modulus.c, modulus.f, 0, modulus.l, -1);
			if (modulus.M != 0u)
			{
				carryOut = (int)(((long)(carryOut << (32 - (int)modulus.M)) & 0xFFFFFFFFL) + (long)(words[modulus.c - 1] >> (int)modulus.M));
				words[modulus.c - 1] = words[modulus.c - 1] & ((1u << (int)modulus.M) - 1u);
			}
			SubtractWithBorrow(ref words, 0, words, modulus.c, modulus.f, modulus.l, carryOut - 1);
		}

		public static void ModularMultiply(ref uint[] result, int resultLength, uint[] left, int leftLength, uint[] right, int rightLength, ModulusInfo modulus, int accumulate)
		{
			if (resultLength < modulus.c)
			{
				throw new CryptographicException("Should not happened.");
			}
			int workLength;
			if (leftLength > modulus.c)
			{
				workLength = leftLength;
			}
			else
			{
				workLength = modulus.c;
			}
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
			for (int wordIndex = rightLength - 1; wordIndex >= 0; wordIndex--)
			{
				// Before each shift the top work word must be zero, which holds while each step is
				// reduced below the modulus.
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
				// The carry passed here is always zero because a nonzero carry has already thrown.
				ReduceModulo(ref work, workLength, carry, modulus);
			}
			if (accumulate != 0)
			{
				uint carry = AddInPlace(ref work, result, resultLength);
				ReduceModulo(ref work, workLength, carry, modulus);
			}
			for (i = 0; i < workLength && i < resultLength; i++)
			{
				result[i] = work[i];
			}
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
			if (ConstantTable.we == null)
			{
				ConstantTable.P();
			}
			ModularMultiply(ref result, resultLength, left, leftLength, right, rightLength, ConstantTable.we, accumulate);
		}

		public static uint LoadBytesIntoWords(ref uint[] words, byte[] bytes, ModulusInfo modulus)
		{
			int wordSize = 4;
			int byteCount = modulus.c * wordSize;
			if (modulus.M != 0u)
			{
				byteCount -= (int)(32uL - modulus.M) / 8;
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
				if (i < modulus.l)
				{
					accumulator += modulus.f[i];
				}
			}
			if (modulus.M != 0u)
			{
				accumulator >>= (int)modulus.M;
			}
			else
			{
				accumulator >>= 32;
			}
			long mask = (long)accumulator;
			mask = -mask;
			mask >>= 32;
			mask >>= 32;
			// Shifting by 32 twice moves the sign bit across all 64 bits, giving all-ones when the
			// loaded value plus f overflowed the modulus width; the inverted mask is returned.
			return (uint)~mask;
		}

		public static uint LoadScalar(ref uint[] words, byte[] bytes)
		{
			uint result = 0u;
			if (ConstantTable.we == null)
			{
				ConstantTable.P();
			}
			result = LoadBytesIntoWords(ref words, bytes, ConstantTable.we);
			return result;
		}

		public static void ReadBytesReduced(ref uint[] words, byte[] bytes, int byteCount, ModulusInfo modulus)
		{
			int wordSize = 4;
			int wordCount = (byteCount + wordSize - 1) / wordSize;
			if (wordCount < modulus.c)
			{
				wordCount = modulus.c;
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
			for (i = 0; i < modulus.c; i++)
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
			if (ConstantTable.we == null)
			{
				ConstantTable.P();
			}
			ReadBytesReduced(ref words, bytes, byteCount, ConstantTable.we);
		}

		public static void WriteWordsToBytes(ref byte[] bytes, uint[] words, int byteCount)
		{
			int wordSize = 4;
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
			D(ref point.J, ref point.t, -mask);
			Xh(ref point.R, (uint)mask);
		}

		public static void NegatePrecomputed(PrecomputedPoint point, int mask)
		{
			NegateTwisted(point.C, mask);
		}

		public static void AddOrClearPrecomputed(PrecomputedPoint target, PrecomputedPoint[] table, int count, int index)
		{
			if (index < count)
			{
				AddPrecomputed(ref target, table[index]);
			}
			else
			{
				ClearPrecomputed(target);
			}
		}

		public static void AddOrClearTwisted(TwistedPoint target, TwistedPoint[] table, int offset, int count, int index)
		{
			if (index < count)
			{
				AddTwisted(ref target, table[offset + index]);
			}
			else
			{
				ClearTwisted(target);
			}
		}

		public static void ApplyScalarBits(ExtendedPoint point, uint[] scalar)
		{
			if (scalar.Length != 14)
			{
				throw new CryptographicException("Incorrect parameter length");
			}
			ConstantTable.c();
			ConstantTable.f();
			ClearExtended(point);
			int tableIndex = 0;
			for (int i = 0; i <= scalar.Length - 1; i++)
			{
				uint word = scalar[i];
				for (int bit = 0; bit <= 31; bit++)
				{
					if ((word & 1u) != 0u)
					{
						AddExtendedPoints(ref point, ConstantTable.M[tableIndex]);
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
			// Adds the modulus only when the value is odd (mask -1 when bit 0 is set), so the sum
			// is even and the shift right by one is exact.
			int mask = -((int)value[0] & 1);
			uint carry = (uint)AddWithCarry(ref result, value, length, modulus, 0, modulusLength, ~mask);
			carry += (uint)AddWithCarry(ref result, result, length, modulus, modulusLength, modulusLength, mask);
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
			Array.Copy(xi, 0, modulus, 0, 28);
			// Halving the scalar modulo the group order lets the 5-bit signed digits below, each
			// in the range -16 to 15, cover the full scalar.
			HalveModulus(ref halved, scalar, 14, modulus, 14);
			AddProjective(ref doubled, point);
			DoubleProjective(doubled);
			PrecomputedPoint[] table = new PrecomputedPoint[16];
			for (int i = 0; i < 16; i++)
			{
				table[i] = new PrecomputedPoint();
			}
			PrecomputeFromProjective(ref entry, doubled);
			PrecomputeFromProjective(ref table[0], point);
			// table[i] holds (2i+1)·P: each step adds 2P to the running point.
			for (int i = 1; i <= 15; i++)
			{
				AddPrecomputedPoint(ref point, entry);
				PrecomputeFromProjective(ref table[i], point);
			}
			int bit = 445;
			// The top window starts at bit 445; later windows step down 5 bits and read across
			// word boundaries where needed.
			int digit = (int)(halved[bit / 32] >> (bit % 32)) & 0x1F;
			// sign is 0 for a set top bit and -1 otherwise; XORing with it folds the digit into a
			// table index 0 to 15 plus a sign, so the lookup never branches on the secret digit.
			int sign = (digit >> 4) - 1;
			digit ^= sign;
			AddOrClearPrecomputed(entry, table, 16, digit & 0xF);
			NegatePrecomputed(entry, sign);
			FinishProjective(ref point, entry);
			for (bit -= 5; bit >= 0; bit -= 5)
			{
				for (int k = 0; k <= 4; k++)
				{
					DoubleProjective(point);
				}
				digit = (int)(halved[bit / 32] >> (bit % 32));
				// A window that starts at bit offset 27 or higher in a word spills into the next
				// word, except in the top word, which has no next word.
				if (bit / 32 < 13 && bit % 32 >= 27)
				{
					digit ^= (int)(halved[bit / 32 + 1] << (32 - bit % 32));
				}
				digit &= 31;
				sign = (digit >> 4) - 1;
				digit ^= sign;
				AddOrClearPrecomputed(entry, table, 16, digit & 0xF);
				NegatePrecomputed(entry, sign);
				AddPrecomputedPoint(ref point, entry);
			}
		}

		private static bool PrepareCombScalar(ref uint[] result, uint[] scalar, int bitCount)
		{
			int combs = ConstantTable.x;
			int teeth = ConstantTable.e;
			int spacing = ConstantTable.wb;
			bool prepared;
			// The comb layout must cover all bitCount bits, and combs, teeth and spacing must each
			// be at least 1.
			bool valid = combs * teeth * spacing >= bitCount && combs >= 1 && teeth >= 1 && !(spacing < 1);
			if (!valid)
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
				if (i > 0 && bitCount % 32 > 0)
				{
					// Bits above bitCount in the last word are masked off so they do not enter the
					// halving.
					work[i - 1] = work[i - 1] & ((1u << (bitCount % 32)) - 1u);
				}
				for (; i < length; i++)
				{
					work[i] = 0u;
				}
				HalveModulus(ref result, work, length, ConstantTable.wd, 14);
				prepared = true;
			}
			return prepared;
		}

		public static bool TryScalarMultiply(ref ProjectivePoint point, uint[] scalar, int bitCount)
		{
			TwistedPoint entry = new TwistedPoint();
			ConstantTable.c();
			ConstantTable.L();
			int combs = ConstantTable.x;
			int teeth = ConstantTable.e;
			int spacing = ConstantTable.wb;
			int wordCount = (bitCount + 32 - 1) / 32;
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
						// Bit index for this tooth: spacing-1-i within the tooth's stride, plus
						// offsets for tooth and comb, so each outer pass takes one bit from every
						// tooth.
						int bit = spacing - 1 - i + tooth * spacing + comb * spacing * teeth;
						if (bit < wordCount * 32)
						{
							digit |= (int)((prepared[bit / 32] >> (bit % 32)) & 1u) << tooth;
						}
					}
					// The top tooth bit chooses the sign; the remaining teeth-1 bits index the
					// comb's 2^(teeth-1) table entries.
					int sign = (digit >> (teeth - 1)) - 1;
					digit ^= sign;
					digit &= (1 << (teeth - 1)) - 1;
					AddOrClearTwisted(entry, ConstantTable.wc, comb << (teeth - 1), 1 << (teeth - 1), digit);
					NegateTwisted(entry, sign);
					// The very first entry initialises the accumulator instead of being added to
					// it, so no addition with the neutral element is needed.
					if (i > 0 || comb > 0)
					{
						MixedAddAffine(ref point, entry);
					}
					else
					{
						AddTwistedPoint(ref point, entry);
					}
				}
			}
			return true;
		}
	}
}
