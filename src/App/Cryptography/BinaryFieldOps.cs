/*
 * Implements arithmetic for two kinds of finite fields stored in BinaryPolynomial word arrays, and
 * elliptic-curve point operations built on that arithmetic. Prime-field elements use
 * carry-propagating AddMod, SubtractMod and HalveModP plus MultiplyModP, whose reduction is chosen
 * by an integer curve code: the word-folding ReduceP192 to ReduceP521, or else a generic Mod.
 * Binary-field elements use XorInto, MultiplyBitwise and SquareSpread, reduced through
 * ReduceDispatch: the folding ReduceK163 to ReduceK571, or else ReduceGeneric. Prime-curve points
 * are handled in Jacobian coordinates and binary-curve points in the X/Z, Y/Z² form of the
 * LopezDahab methods, with affine addition, doubling, scalar multiplication, decompression and
 * on-curve checks on top. Throughout, a point whose x has UsedWords of 0 is the point at infinity,
 * most field results are sized to modulus.UsedWords, and many methods overwrite caller-supplied
 * scratch polynomials.
 */
using System;

using System.Security.Cryptography;

namespace App.Cryptography {
	/**
	 * Arithmetic over prime and binary fields used by the elliptic
	 * curve operations.
	 */
	sealed class BinaryFieldOps {
		/// <summary>
		/// Reduces a double-length product by folding the upper six 32-bit words (6 to 11) onto the
		/// lower six, using 2^192 ≡ 2^64 + 1 modulo the modulus, then subtracts the modulus until
		/// the sum is below it. value needs room for twelve words; acc and term are caller scratch
		/// of at least six words.
		/// </summary>
		public static void ReduceP192(BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial acc, BinaryPolynomial term) {
			// Words from the current UsedWords up to twelve are cleared so that a product shorter
			// than twelve words reads zeros, not stale data, in the fixed-index loads below.
			int i = value.UsedWords;
			while (i < 2 * 6) {
				value.Words[i] = 0;
				i++;
			}
			// acc starts as the low 192 bits, words 0–5, taken unchanged.
			acc.Words[0] = value.Words[0];
			acc.Words[1] = value.Words[1];
			acc.Words[2] = value.Words[2];
			acc.Words[3] = value.Words[3];
			acc.Words[4] = value.Words[4];
			acc.Words[5] = value.Words[5];
			acc.UsedWords = 6;

			// Term for words 6–7: weight 2^192 maps to 2^64 + 1, so the pair is placed at words
			// 0–1 and again at words 2–3.
			term.Words[0] = value.Words[6];
			term.Words[1] = value.Words[7];
			term.Words[2] = value.Words[6];
			term.Words[3] = value.Words[7];
			term.UsedWords = 4;
			BinaryPolynomial.Add(acc, term, acc);

			// Term for words 8–9 (weight 2^256 ≡ 2^128 + 2^64): the pair goes to words 2–3 and
			// 4–5; words 0–1 are cleared because term still holds the previous pair there.
			term.Words[0] = 0;
			term.Words[1] = 0;
			term.Words[2] = value.Words[8];
			term.Words[3] = value.Words[9];
			term.Words[4] = value.Words[8];
			term.Words[5] = value.Words[9];
			term.UsedWords = 6;
			BinaryPolynomial.Add(acc, term, acc);

			// Term for words 10–11 (weight 2^320 ≡ 2^128 + 2^64 + 1): the pair is repeated at all
			// three positions, so all six words are overwritten.
			term.Words[0] = value.Words[10];
			term.Words[1] = value.Words[11];
			term.Words[2] = value.Words[10];
			term.Words[3] = value.Words[11];
			term.Words[4] = value.Words[10];
			term.Words[5] = value.Words[11];
			term.UsedWords = 6;
			BinaryPolynomial.Add(acc, term, acc);

			// Trims leading zero words so that the comparison GreaterOrEqual sees the true length, then
			// subtracts the modulus until the value is below it.
			i = acc.UsedWords - 1;
			while (i > 0 && acc.Words[i] == 0) {
				i--;
			}
			acc.UsedWords = i + 1;

			while (BinaryPolynomial.GreaterOrEqual(acc, modulus)) {
				BinaryPolynomial.Subtract(acc, modulus, acc);
			}

			BinaryPolynomial.Copy(ref value, acc);
		}

		/// <summary>
		/// Reduces a fourteen-word product for a modulus with 2^224 ≡ 2^96 − 1. Words 7–13 are
		/// folded as two terms added at word 3 and two terms subtracted at word 0, then the
		/// seven-word acc is brought below the modulus by repeated subtraction. value needs room
		/// for fourteen words, acc and term for seven.
		/// </summary>
		public static void ReduceP224(BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial acc, BinaryPolynomial term) {
			int i = value.UsedWords;
			while (i < 2 * 7) {
				value.Words[i] = 0;
				i++;
			}
			// Both temporaries work on seven words; term is trimmed only so that the comparison
			// and subtraction see its real length.
			acc.UsedWords = 7;
			term.UsedWords = 7;

			acc.Words[0] = value.Words[0];
			acc.Words[1] = value.Words[1];
			acc.Words[2] = value.Words[2];
			acc.Words[3] = value.Words[3];
			acc.Words[4] = value.Words[4];
			acc.Words[5] = value.Words[5];
			acc.Words[6] = value.Words[6];
			// First added term: words 7–10 at weight 2^96 (word 3), from the +2^96 half of the
			// congruence.
			term.Words[0] = 0;
			term.Words[1] = 0;
			term.Words[2] = 0;
			term.Words[3] = value.Words[7];
			term.Words[4] = value.Words[8];
			term.Words[5] = value.Words[9];
			term.Words[6] = value.Words[10];
			BinaryPolynomial.Add(acc, term, acc);
			// Words 0–2 are still zero from the previous term; words 11–13 go to word 3 and word 6
			// is cleared.
			term.Words[3] = value.Words[11];
			term.Words[4] = value.Words[12];
			term.Words[5] = value.Words[13];
			term.Words[6] = 0;
			BinaryPolynomial.Add(acc, term, acc);

			// First subtracted term: words 7–13 at weight 1, the −1 half of the congruence; the
			// loop trims its leading zero words.
			term.Words[0] = value.Words[7];
			term.Words[1] = value.Words[8];
			term.Words[2] = value.Words[9];
			term.Words[3] = value.Words[10];
			term.Words[4] = value.Words[11];
			term.Words[5] = value.Words[12];
			term.Words[6] = value.Words[13];
			i = term.UsedWords - 1;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			// When term is at least acc, the modulus is added to acc first; this keeps the residue
			// and gives the subtraction a larger minuend.
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			// Second subtracted term: words 11–13 at weight 1; only words 0–2 can be nonzero, so
			// the trim starts at index 2.
			term.Words[0] = value.Words[11];
			term.Words[1] = value.Words[12];
			term.Words[2] = value.Words[13];
			term.Words[3] = 0;
			term.Words[4] = 0;
			term.Words[5] = 0;
			term.Words[6] = 0;
			i = 2;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			// Same closing step as in ReduceP192: trim acc, then subtract the modulus until acc is
			// below it.
			i = acc.UsedWords - 1;
			while (i > 0 && acc.Words[i] == 0) {
				i--;
			}
			acc.UsedWords = i + 1;
			while (BinaryPolynomial.GreaterOrEqual(acc, modulus)) {
				BinaryPolynomial.Subtract(acc, modulus, acc);
			}

			// Done.
			BinaryPolynomial.Copy(ref value, acc);
		}

		/// <summary>
		/// Reduces a sixteen-word product with eight-word acc and term. It adds four rearrangements
		/// of words 8–15 to the low eight words, the first two counted twice, and subtracts four
		/// more, each subtraction guarded as in ReduceP224, then normalises. Every term assigns all
		/// eight of its words, so no value carries over from one term to the next, but the word
		/// placements within each term are fixed by the modulus.
		/// </summary>
		public static void ReduceP256(BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial acc, BinaryPolynomial term) {
			int i = value.UsedWords;
			while (i < 2 * 8) {
				value.Words[i] = 0;
				i++;
			}
			acc.UsedWords = 8;
			term.UsedWords = 8;

			acc.Words[0] = value.Words[0];
			acc.Words[1] = value.Words[1];
			acc.Words[2] = value.Words[2];
			acc.Words[3] = value.Words[3];
			acc.Words[4] = value.Words[4];
			acc.Words[5] = value.Words[5];
			acc.Words[6] = value.Words[6];
			acc.Words[7] = value.Words[7];
			// Words 11–15 at weight 2^96; adding the same term twice doubles it without a shift.
			term.Words[0] = 0;
			term.Words[1] = 0;
			term.Words[2] = 0;
			term.Words[3] = value.Words[11];
			term.Words[4] = value.Words[12];
			term.Words[5] = value.Words[13];
			term.Words[6] = value.Words[14];
			term.Words[7] = value.Words[15];
			BinaryPolynomial.Add(acc, term, acc);
			BinaryPolynomial.Add(acc, term, acc); // Yes, twice

			// Words 12–15 at word 3 with word 7 cleared, also added twice.
			term.Words[0] = 0;
			term.Words[1] = 0;
			term.Words[2] = 0;
			term.Words[3] = value.Words[12];
			term.Words[4] = value.Words[13];
			term.Words[5] = value.Words[14];
			term.Words[6] = value.Words[15];
			term.Words[7] = 0;
			BinaryPolynomial.Add(acc, term, acc);
			BinaryPolynomial.Add(acc, term, acc); // Yes, twice

			// Third and fourth added terms: words 8–10 with 14–15, then words 9–11, 13–15, 13 and
			// 8 in the positions shown.
			term.Words[0] = value.Words[8];
			term.Words[1] = value.Words[9];
			term.Words[2] = value.Words[10];
			term.Words[3] = 0;
			term.Words[4] = 0;
			term.Words[5] = 0;
			term.Words[6] = value.Words[14];
			term.Words[7] = value.Words[15];
			BinaryPolynomial.Add(acc, term, acc);

			term.Words[0] = value.Words[9];
			term.Words[1] = value.Words[10];
			term.Words[2] = value.Words[11];
			term.Words[3] = value.Words[13];
			term.Words[4] = value.Words[14];
			term.Words[5] = value.Words[15];
			term.Words[6] = value.Words[13];
			term.Words[7] = value.Words[8];
			BinaryPolynomial.Add(acc, term, acc);

			term.Words[0] = value.Words[11];
			term.Words[1] = value.Words[12];
			term.Words[2] = value.Words[13];
			term.Words[3] = 0;
			term.Words[4] = 0;
			term.Words[5] = 0;
			term.Words[6] = value.Words[8];
			term.Words[7] = value.Words[10];
			// Each subtracted term is trimmed from index 7 down; then acc gets the modulus added
			// if term is not smaller, which keeps the residue and gives Subtract a larger minuend.
			i = 7;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			term.Words[0] = value.Words[12];
			term.Words[1] = value.Words[13];
			term.Words[2] = value.Words[14];
			term.Words[3] = value.Words[15];
			term.Words[4] = 0;
			term.Words[5] = 0;
			term.Words[6] = value.Words[9];
			term.Words[7] = value.Words[11];
			i = 7;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			term.Words[0] = value.Words[13];
			term.Words[1] = value.Words[14];
			term.Words[2] = value.Words[15];
			term.Words[3] = value.Words[8];
			term.Words[4] = value.Words[9];
			term.Words[5] = value.Words[10];
			term.Words[6] = 0;
			term.Words[7] = value.Words[12];
			i = 7;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			term.Words[0] = value.Words[14];
			term.Words[1] = value.Words[15];
			term.Words[2] = 0;
			term.Words[3] = value.Words[9];
			term.Words[4] = value.Words[10];
			term.Words[5] = value.Words[11];
			term.Words[6] = 0;
			term.Words[7] = value.Words[13];
			i = 7;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			// Closing normalisation: trim acc, then subtract the modulus until acc is below it.
			i = acc.UsedWords - 1;
			while (i > 0 && acc.Words[i] == 0) {
				i--;
			}
			acc.UsedWords = i + 1;
			while (BinaryPolynomial.GreaterOrEqual(acc, modulus)) {
				BinaryPolynomial.Subtract(acc, modulus, acc);
			}

			// Done.
			BinaryPolynomial.Copy(ref value, acc);
		}

		/// <summary>
		/// Reduces a 24-word product with twelve-word scratch by folding words 12–23: one term is
		/// added twice, five are added once and three are subtracted under the same guard as in
		/// ReduceP224, then the result is normalised. Unlike ReduceP256, several terms assign only
		/// some of term's words and rely on zeros left by the previous term, so the blocks must
		/// stay in this order.
		/// </summary>
		public static void ReduceP384(BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial acc, BinaryPolynomial term) {
			int i = value.UsedWords;
			while (i < 2 * 12) {
				value.Words[i] = 0;
				i++;
			}
			acc.UsedWords = 12;
			term.UsedWords = 12;

			acc.Words[0] = value.Words[0];
			acc.Words[1] = value.Words[1];
			acc.Words[2] = value.Words[2];
			acc.Words[3] = value.Words[3];
			acc.Words[4] = value.Words[4];
			acc.Words[5] = value.Words[5];
			acc.Words[6] = value.Words[6];
			acc.Words[7] = value.Words[7];
			acc.Words[8] = value.Words[8];
			acc.Words[9] = value.Words[9];
			acc.Words[10] = value.Words[10];
			acc.Words[11] = value.Words[11];
			term.Words[0] = 0;
			term.Words[1] = 0;
			term.Words[2] = 0;
			term.Words[3] = 0;
			// First term: words 21–23 at word 4, added twice.
			term.Words[4] = value.Words[21];
			term.Words[5] = value.Words[22];
			term.Words[6] = value.Words[23];
			term.Words[7] = 0;
			term.Words[8] = 0;
			term.Words[9] = 0;
			term.Words[10] = 0;
			term.Words[11] = 0;
			BinaryPolynomial.Add(acc, term, acc);
			BinaryPolynomial.Add(acc, term, acc); // Yes, twice

			// Words 12–23 at weight 1, the whole upper half.
			term.Words[0] = value.Words[12];
			term.Words[1] = value.Words[13];
			term.Words[2] = value.Words[14];
			term.Words[3] = value.Words[15];
			term.Words[4] = value.Words[16];
			term.Words[5] = value.Words[17];
			term.Words[6] = value.Words[18];
			term.Words[7] = value.Words[19];
			term.Words[8] = value.Words[20];
			term.Words[9] = value.Words[21];
			term.Words[10] = value.Words[22];
			term.Words[11] = value.Words[23];
			BinaryPolynomial.Add(acc, term, acc);

			term.Words[0] = value.Words[21];
			term.Words[1] = value.Words[22];
			term.Words[2] = value.Words[23];
			term.Words[3] = value.Words[12];
			term.Words[4] = value.Words[13];
			term.Words[5] = value.Words[14];
			term.Words[6] = value.Words[15];
			term.Words[7] = value.Words[16];
			term.Words[8] = value.Words[17];
			term.Words[9] = value.Words[18];
			term.Words[10] = value.Words[19];
			term.Words[11] = value.Words[20];
			BinaryPolynomial.Add(acc, term, acc);

			// Words 0 and 2 are set to zero here and are not reassigned by the next two terms,
			// which write only the other words.
			term.Words[0] = 0;
			term.Words[1] = value.Words[23];
			term.Words[2] = 0;
			term.Words[3] = value.Words[20];
			term.Words[4] = value.Words[12];
			term.Words[5] = value.Words[13];
			term.Words[6] = value.Words[14];
			term.Words[7] = value.Words[15];
			term.Words[8] = value.Words[16];
			term.Words[9] = value.Words[17];
			term.Words[10] = value.Words[18];
			term.Words[11] = value.Words[19];
			BinaryPolynomial.Add(acc, term, acc);

			// Words 0 and 2 keep their zeros from the previous term; word 1, set to zero here,
			// stays zero in the next term.
			term.Words[1] = 0;
			term.Words[3] = 0;
			term.Words[4] = value.Words[20];
			term.Words[5] = value.Words[21];
			term.Words[6] = value.Words[22];
			term.Words[7] = value.Words[23];
			term.Words[8] = 0;
			term.Words[9] = 0;
			term.Words[10] = 0;
			term.Words[11] = 0;
			BinaryPolynomial.Add(acc, term, acc);

			// Only words 0 and 3–11 are reassigned; words 1 and 2 remain zero from the earlier
			// terms.
			term.Words[0] = value.Words[20];
			term.Words[3] = value.Words[21];
			term.Words[4] = value.Words[22];
			term.Words[5] = value.Words[23];
			term.Words[6] = 0;
			term.Words[7] = 0;
			term.Words[8] = 0;
			term.Words[9] = 0;
			term.Words[10] = 0;
			term.Words[11] = 0;
			BinaryPolynomial.Add(acc, term, acc);

			term.Words[0] = value.Words[23];
			term.Words[1] = value.Words[12];
			term.Words[2] = value.Words[13];
			term.Words[3] = value.Words[14];
			term.Words[4] = value.Words[15];
			term.Words[5] = value.Words[16];
			term.Words[6] = value.Words[17];
			term.Words[7] = value.Words[18];
			term.Words[8] = value.Words[19];
			term.Words[9] = value.Words[20];
			term.Words[10] = value.Words[21];
			term.Words[11] = value.Words[22];
			i = 11;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			// Word 0 is set to zero here and is reused as zero by the last subtracted term, which
			// reassigns words 1–11 only.
			term.Words[0] = 0;
			term.Words[1] = value.Words[20];
			term.Words[2] = value.Words[21];
			term.Words[3] = value.Words[22];
			term.Words[4] = value.Words[23];
			term.Words[5] = 0;
			term.Words[6] = 0;
			term.Words[7] = 0;
			term.Words[8] = 0;
			term.Words[9] = 0;
			term.Words[10] = 0;
			term.Words[11] = 0;
			i = 11;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			// Last subtracted term: word 23 at words 3 and 4, with word 0 still zero from the term
			// above.
			term.Words[1] = 0;
			term.Words[2] = 0;
			term.Words[3] = value.Words[23];
			term.Words[4] = value.Words[23];
			term.Words[5] = 0;
			term.Words[6] = 0;
			term.Words[7] = 0;
			term.Words[8] = 0;
			term.Words[9] = 0;
			term.Words[10] = 0;
			term.Words[11] = 0;
			i = 11;
			while (i > 0 && term.Words[i] == 0) {
				i--;
			}
			term.UsedWords = i + 1;
			if (BinaryPolynomial.GreaterOrEqual(term, acc)) {
				BinaryPolynomial.Add(acc, modulus, acc);
			}
			BinaryPolynomial.Subtract(acc, term, acc);

			i = acc.UsedWords - 1;
			while (i > 0 && acc.Words[i] == 0) {
				i--;
			}
			acc.UsedWords = i + 1;
			while (BinaryPolynomial.GreaterOrEqual(acc, modulus)) {
				BinaryPolynomial.Subtract(acc, modulus, acc);
			}

			// Done.
			BinaryPolynomial.Copy(ref value, acc);
		}

		/// <summary>
		/// Reduces a product of up to 34 words for a modulus with 2^521 ≡ 1. high receives the bits
		/// from 521 upward, value keeps bits 0–520, and the two are added and then brought below
		/// the modulus by subtraction. value needs at least 35 words; high is caller scratch of 17
		/// words.
		/// </summary>
		public static void ReduceP521(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial high) {
			int i = value.UsedWords;
			// Clears words up to index 34 so that the shifted reads of words 16 to 33 below see
			// zeros past the end of the product.
			while (i < 35) {
				value.Words[i] = 0;
				i++;
			}
			high.UsedWords = 17;

			i = 0;
			while (i < 17) {
				// Bit 521 is bit 9 of word 16, so high word i takes bits 9–31 of word 16+i as its
				// low 23 bits and bits 0–8 of word 17+i as its top 9 bits; high word 0, for
				// example, holds bits 521–552.
				high.Words[i] = (value.Words[16 + i] >> 9) | (value.Words[17 + i] << 23);
				i++;
			}
			// Keeping the low 9 bits of word 16 leaves exactly bits 0–520 in words 0–16 (16·32 + 9
			// = 521).
			value.Words[16] = (value.Words[16]) & 0x1ff;
			i = 17;
			// Words 17–33 hold what is now in high and are cleared before value shrinks to 17
			// words.
			while (i < 17 * 2) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 17;
			// Since 2^521 ≡ 1, the low part plus the high part has the same residue; the loop
			// below subtracts the modulus as often as the sum needs.
			BinaryPolynomial.Add(value, high, value);

			i = value.UsedWords - 1;
			while (i > 0 && value.Words[i] == 0) {
				i--;
			}
			value.UsedWords = i + 1;
			while (BinaryPolynomial.GreaterOrEqual(value, modulus)) {
				BinaryPolynomial.Subtract(value, modulus, value);
			}
		}

		/// <summary>
		/// Reduces a binary polynomial of up to eleven words modulo x^163 + x^7 + x^6 + x^3 + 1,
		/// the polynomial these shifts encode. A bit at position 32i moves down 163 places, to
		/// 32(i−6)+29, and also to that position plus 3, 6 and 7, all by XOR. The result is six
		/// words of degree below 163.
		/// </summary>
		public static void ReduceK163(BinaryPolynomial value) {
			int i = 10;
			uint word;
			// Words are folded from the top down because a fold from word i reaches as high as
			// word i−4; when that lands at index 6 or above, the word is still folded later in the
			// same loop, as with word 10 landing in word 6.
			while (i >= 6) {
				word = value.Words[i];
				value.Words[i - 6] ^= word << 29;
				// Relative to 32(i−5), word, word << 3 and word << 4 are the +3, +6 and +7 terms,
				// and word >> 3 is what word << 29 spills from word i−6; the next line takes the
				// spills of the << 4 and << 3 terms.
				value.Words[i - 5] ^= word << 4 ^ word << 3 ^ word ^ word >> 3;
				value.Words[i - 4] ^= word >> 28 ^ word >> 29;
				i--;
			}
			// After the loop, word 5 can still hold bits 163–191 (bit 3 upward). They are folded
			// once more into words 0 and 1 and then masked off, leaving only bits 0–2 in word 5.
			word = (value.Words[5]) >> 3;
			value.Words[0] ^= word << 7 ^ word << 6 ^ word << 3 ^ word;
			value.Words[1] ^= word >> 25 ^ word >> 26;
			value.Words[5] = (value.Words[5]) & 0x7;
			// The loop folds the high words but leaves their storage intact, so they are cleared
			// before UsedWords becomes six.
			i = 6;
			while (i < value.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 6;
		}

		/// <summary>
		/// Same top-down folding for x^233 + x^74 + 1. A bit at 32i moves to 32(i−8)+23, which is
		/// word i−8 shifted left 23 with a spill into i−7, and to that position plus 74, which is
		/// 32(i−5)+1, word i−5 shifted left 1 with a spill into i−4. Input may use words 0–15. Bits
		/// 233–255 of word 7 are then folded into words 0, 2 and 3 and masked off, giving eight
		/// words.
		/// </summary>
		public static void ReduceK233(BinaryPolynomial value) {
			int i = 15;
			uint word;
			while (i >= 8) {
				word = value.Words[i];
				value.Words[i - 8] ^= word << 23;
				value.Words[i - 7] ^= word >> 9;
				value.Words[i - 5] ^= word << 1;
				value.Words[i - 4] ^= word >> 31;
				i--;
			}
			word = (value.Words[7]) >> 9;
			value.Words[0] ^= word;
			value.Words[2] ^= word << 10;
			value.Words[3] ^= word >> 22;
			value.Words[7] = (value.Words[7]) & 0x1ff;
			i = 8;
			while (i < value.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 8;
		}

		/// <summary>
		/// Folding for x^283 + x^12 + x^7 + x^5 + 1. A bit at 32i moves to 32(i−9)+5, so each high
		/// word is XORed into word i−9 shifted by 5, 10, 12 and 17 (the +0, +5, +7 and +12 terms),
		/// with the matching spills into word i−8. Words 9–17 are folded top-down, then bits
		/// 283–287 left in word 8 are folded into word 0 and masked, giving nine words.
		/// </summary>
		public static void ReduceK283(BinaryPolynomial value) {
			int i = 17;
			uint word;
			while (i >= 9) {
				word = value.Words[i];
				value.Words[i - 9] ^= word << 5 ^ word << 10 ^ word << 12 ^ word << 17;
				value.Words[i - 8] ^= word >> 27 ^ word >> 22 ^ word >> 20 ^ word >> 15;
				i--;
			}
			word = (value.Words[8]) >> 27;
			value.Words[0] ^= word ^ word << 5 ^ word << 7 ^ word << 12;
			value.Words[8] = (value.Words[8]) & 0x7ffffff;
			i = 9;
			while (i < value.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 9;
		}

		/// <summary>
		/// Folding for x^409 + x^87 + 1. A bit at 32i moves to 32(i−13)+7 and, for the +87 term, to
		/// 32(i−11)+30, with spills into words i−12 and i−10. Words 13–25 are folded top-down, then
		/// bits 409–415 of word 12 go to word 0 and to word 2 shifted by 23 (64 + 23 = 87), giving
		/// thirteen words.
		/// </summary>
		public static void ReduceK409(BinaryPolynomial value) {
			int i = 25;
			uint word;
			while (i >= 13) {
				word = value.Words[i];
				value.Words[i - 13] ^= word << 7;
				value.Words[i - 12] ^= word >> 25;
				value.Words[i - 11] ^= word << 30;
				value.Words[i - 10] ^= word >> 2;
				i--;
			}
			word = (value.Words[12]) >> 25;
			value.Words[0] ^= word;
			value.Words[2] ^= word << 23;
			value.Words[12] = (value.Words[12]) & 0x1ffffff;
			i = 13;
			while (i < value.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 13;
		}

		/// <summary>
		/// Folding for x^571 + x^10 + x^5 + x^2 + 1. A bit at 32i moves to 32(i−18)+5 plus 0, 2, 5
		/// and 10, so the shifts into word i−18 are 5, 7, 10 and 15, with the matching spills into
		/// word i−17. Words 18–35 are folded top-down, then bits 571–575 of word 17 go to word 0,
		/// giving eighteen words.
		/// </summary>
		public static void ReduceK571(BinaryPolynomial value) {
			int i = 35;
			uint word;
			while (i >= 18) {
				word = value.Words[i];
				value.Words[i - 18] ^= word << 5 ^ word << 7 ^ word << 10 ^ word << 15;
				value.Words[i - 17] ^= word >> 27 ^ word >> 25 ^ word >> 22 ^ word >> 17;
				i--;
			}
			word = (value.Words[17]) >> 27;
			value.Words[0] ^= word ^ word << 2 ^ word << 5 ^ word << 10;
			value.Words[17] = (value.Words[17]) & 0x7ffffff;
			i = 18;
			while (i < value.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = 18;
		}

		/**
		 * Set to zero.
		 */
		public static void SetZero(ref BinaryPolynomial target, BinaryPolynomial modulus) {
			// Only the first modulus.UsedWords words are cleared; target.Words must have at least
			// that many entries.
			target.UsedWords = modulus.UsedWords;
			int i = 0;
			while (i < target.UsedWords) {
				target.Words[i] = 0;
				i++;
			}
		}

		/**
		 * Set to the multiplicative identity (1).
		 */
		public static void SetOne(ref BinaryPolynomial target, BinaryPolynomial modulus) {
			// Word 0 becomes 1 and the rest of the modulus-sized range is cleared, which is the
			// integer 1 for prime fields and the constant polynomial 1 for binary fields.
			target.UsedWords = modulus.UsedWords;
			target.Words[0] = 1;
			int i = 1;
			while (i < target.UsedWords) {
				target.Words[i] = 0;
				i++;
			}
		}

		/**
		 * Initialize from a small integer.
		 */
		public static void SetWord(ref BinaryPolynomial target, BinaryPolynomial modulus, uint low) {
			target.UsedWords = modulus.UsedWords;
			// Copies the words of Zero above the low word; the low word is then set to low.
			Array.Copy(BinaryPolynomial.Zero.Words, 0, target.Words, 1, target.UsedWords - 1);
			target.Words[0] = low;
		}

		/**
		 * Return true if an element is equal to one.
		 */
		public static bool IsOne(BinaryPolynomial value, BinaryPolynomial modulus) {
			bool result;
			// Only the first modulus.UsedWords words are examined; value.UsedWords and any words
			// past that range play no part.
			if (value.Words[0] != 1) {
				result = false;
			} else {
				int i = 1;
				while (i < modulus.UsedWords) {
					if (value.Words[i] != 0) {
						result = false;
						return result;
					}
					i++;
				}
				result = true;
			}
			return result;
		}

		/**
		 * Return true if the element is equal to zero.
		 */
		public static bool IsZero(BinaryPolynomial value, BinaryPolynomial modulus) {
			int i = 0;
			// Like IsOne, this reads exactly modulus.UsedWords words and ignores value.UsedWords.
			while (i < modulus.UsedWords) {
				if (value.Words[i] != 0) {
					return false;
				}
				i++;
			}
			return true;
		}

		public static void SquareModP(BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial temp0, BinaryPolynomial temp1, int curve, ref BinaryPolynomial result) {
			// Squaring is a general multiplication of value by itself; temp0 and temp1 pass
			// through to the reduction.
			MultiplyModP(value, value, modulus, temp0, temp1, curve, ref result);
		}

		public static void MultiplyModP(BinaryPolynomial left, BinaryPolynomial right,
			BinaryPolynomial modulus, BinaryPolynomial temp0, BinaryPolynomial temp1, int curve, ref BinaryPolynomial result) {
			// The unreduced product is written straight into result, so result needs room for a
			// double-length value before ReduceModP folds it back; the reduction overwrites temp0
			// and temp1.
			BinaryPolynomial.Multiply(left, right, ref result);
			ReduceModP(ref result, modulus, temp0, temp1, curve);
		}

		/// <summary>
		/// The curve code picks a specialised reduction; any other code falls back to the generic Mod
		/// reduction, and the result is always padded to the modulus word count.
		/// </summary>
		public static void ReduceModP(ref BinaryPolynomial value, BinaryPolynomial modulus,
			BinaryPolynomial temp0, BinaryPolynomial temp1, int curve) {
			#region SWITCH

			int i;
			// Codes 24833–24837 select the word-folding reductions, each with its own required
			// input length; ReduceP521 takes only one temporary and uses temp0 for the high part.
			switch (curve) {
			case 24833:
				ReduceP192(value, modulus, temp0, temp1);
				break;
			case 24834:
				ReduceP224(value, modulus, temp0, temp1);
				break;
			case 24835:
				ReduceP256(value, modulus, temp0, temp1);
				break;
			case 24836:
				ReduceP384(value, modulus, temp0, temp1);
				break;
			case 24837:
				ReduceP521(value, modulus, temp0);
				break;
			default:
				// Any other code reduces with BinaryPolynomial.Mod into temp0 and copies that back
				// into value.
				BinaryPolynomial.Mod(value, modulus, ref temp0);
				BinaryPolynomial.Copy(ref value, temp0);
				break;
			}
			#endregion SWITCH
			i = value.UsedWords;
			while (i < modulus.UsedWords) {
				value.Words[i] = 0;
				i++;
			}
			value.UsedWords = modulus.UsedWords;
		}

		/**
		 * Compare two elements.
		 * @return -1, 0 or 1
		 */
		public static int CompareWords(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus) {
			// Compares as unsigned integers from the top word of the modulus-sized range downward
			// and returns at the first differing word; words {5, 1} against {9, 0} give 1 because
			// word 1 decides before word 0 is reached. Binary-field code uses the same order for
			// polynomials, both for equality tests and to pick which operand to XOR.
			int i = modulus.UsedWords - 1;
			int result;
			while (i >= 0) {
				if (left.Words[i] != right.Words[i]) {
					result = ((left.Words[i] > right.Words[i]) ? 1 : -1);
					return result;
				}
				i--;
			}
			result = 0;
			return result;
		}

		public static void PowerModP(BinaryPolynomial value, BinaryPolynomial exponent,
			BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// Whatever length ModPow leaves, the tail up to the modulus length is zeroed, so
			// helpers that read modulus.UsedWords words see a full element.
			BinaryPolynomial.ModPow(value, exponent, modulus, ref result);
			int i = result.UsedWords;
			while (i < modulus.UsedWords) {
				result.Words[i] = 0;
				i++;
			}
			result.UsedWords = modulus.UsedWords;
		}

		/**
		 * Add two elements modulo the modulus.
		 */
		public static void AddMod(BinaryPolynomial left, BinaryPolynomial right,
			BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// Adds word by word without a wider type: the low 31 bits of each word plus the carry
			// cannot overflow, and the top bits are counted separately. For 0xFFFFFFFF + 1 with no
			// carry in, sum = 0x7FFFFFFF + 1 = 0x80000000 and carry = 1 + 0 + 1 = 2. The stored
			// word is 0 because carry << 31 keeps only bit 0 of carry, and carry >>= 1 passes 1 to
			// the next word.
			uint carry = 0;
			uint sum;
			int i = 0;
			while (i < modulus.UsedWords) {
				sum = (left.Words[i] & 0x7FFFFFFF) + (right.Words[i] & 0x7FFFFFFF) + carry;
				carry = (left.Words[i] >> 31) + (right.Words[i] >> 31) + (sum >> 31);
				result.Words[i] = sum & 0x7FFFFFFF | (carry << 31);
				carry >>= 1;
				i++;
			}
			// With both inputs below the modulus the sum is below twice the modulus, so one
			// subtraction is enough when the sum carried out of the top word or is not below the
			// modulus.
			if (carry != 0 || CompareWords(result, modulus, modulus) >= 0) {
				carry = 0;
				i = 0;
				while (i < modulus.UsedWords) {
					sum = modulus.Words[i];
					// carry now acts as the borrow, with all bits set meaning a borrow is pending;
					// while one is pending the word loses the modulus word plus one, and the
					// borrow clears only when the word was strictly larger.
					if (carry != 0) {
						if (result.Words[i] > sum) {
							carry = 0;
						}
						result.Words[i] -= sum + 1;
					} else {
						if (result.Words[i] < sum) {
							carry = ~carry; // all bits set
						}
						result.Words[i] -= sum;
					}
					i++;
				}
			}
			result.UsedWords = modulus.UsedWords;
		}

		/**
		 * Subtract two elements modulo the modulus.
		 */
		public static void SubtractMod(BinaryPolynomial left, BinaryPolynomial right,
			BinaryPolynomial modulus, ref BinaryPolynomial result) {
			uint carry, borrow, sum, word;
			int i;

			// When left < right the plain difference would wrap, so left + modulus − right is
			// computed instead, with the addition's carry chain (as in AddMod) and the
			// subtraction's borrow chain run together in one pass. With inputs below the modulus
			// the result stays in range; modulo 7, 2 − 5 gives 2 + 7 − 5 = 4.
			if (CompareWords(left, right, modulus) < 0) {
				carry = 0;
				borrow = 0;
				i = 0;
				while (i < modulus.UsedWords) {
					sum = (left.Words[i] & 0x7FFFFFFF) + (modulus.Words[i] & 0x7FFFFFFF) + carry;
					carry = (left.Words[i] >> 31) + (modulus.Words[i] >> 31) + (sum >> 31);
					sum = sum & 0x7FFFFFFF | (carry << 31);
					carry >>= 1;
					word = right.Words[i];
					if ((borrow & 1) != 0) {
						if (sum > word) {
							borrow = 0;
						}
						result.Words[i] = sum - word - 1;
					} else {
						if (sum < word) {
							borrow = ~borrow; // all bits set
						}
						result.Words[i] = sum - word;
					}
					i++;
				}
			} else {
				// left ≥ right: plain multi-word subtraction with borrow, which cannot go below
				// zero.
				borrow = 0;
				i = 0;
				while (i < modulus.UsedWords) {
					word = right.Words[i];
					if (borrow != 0) {
						if (left.Words[i] > word) {
							borrow = 0;
						}
						result.Words[i] = left.Words[i] - word - 1;
					} else {
						if (left.Words[i] < word) {
							borrow = ~borrow; // all bits set
						}
						result.Words[i] = left.Words[i] - word;
					}
					i++;
				}
			}
			result.UsedWords = modulus.UsedWords;
		}

		/**
		 * Compute value / 2 modulo the (odd) modulus.
		 */
		public static void HalveModP(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// If the value is odd, the modulus is added first; the final carry
			// becomes the most significant bit after the right shift.
			int i;
			// Modulo 7, halving 3 takes this odd path: 3 + 7 = 10, shifted right gives 5, and 2·5
			// = 10 ≡ 3. Halving 4 takes the even path and gives 2.
			if ((value.Words[0] & 1) != 0) {
				uint carry = 0;
				uint sum;
				i = 0;
				while (i < modulus.UsedWords) {
					sum = (value.Words[i] & 0x7FFFFFFF) + (modulus.Words[i] & 0x7FFFFFFF) + carry;
					carry = (value.Words[i] >> 31) + (modulus.Words[i] >> 31) + (sum >> 31);
					result.Words[i] = sum & 0x7FFFFFFF | (carry << 31);
					carry >>= 1;
					i++;
				}
				// result needs room for modulus.UsedWords + 1 words because of this extra carry word.
				result.Words[modulus.UsedWords] = carry;
				i = 0;
				while (i < modulus.UsedWords) {
					// Each word takes its upper neighbour's low bit as its top bit; the carry word
					// at index modulus.UsedWords supplies the top bit of the last word.
					result.Words[i] = (result.Words[i] >> 1) | (result.Words[i + 1] << 31);
					i++;
				}
			} else {
				// Even values are shifted directly; the top word is handled after the loop because
				// it has no upper neighbour in range.
				i = 0;
				while (i < modulus.UsedWords - 1) {
					result.Words[i] = (value.Words[i] >> 1) | (value.Words[i + 1] << 31);
					i++;
				}
				result.Words[modulus.UsedWords - 1] = value.Words[modulus.UsedWords - 1] >> 1;
			}
			result.UsedWords = modulus.UsedWords;
		}

		/**
		 * Compute value / divisor modulo an odd modulus.
		 */
		public static void DivideModP(BinaryPolynomial value, BinaryPolynomial divisor,
			BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// Binary extended Euclid: the loop keeps x1·divisor ≡ u·value and x2·divisor ≡ v·value
			// modulo the modulus. Both hold at the start (u = divisor, x1 = value; v = modulus ≡
			// 0, x2 = 0) and survive halving both sides of a pair and subtracting one pair from
			// the other. Once u or v is one, its partner is value/divisor. HalveModP needs an odd
			// modulus, and u or v reaches one only if the divisor shares no factor with the
			// modulus.
			BinaryPolynomial u = new BinaryPolynomial();
			BinaryPolynomial v = new BinaryPolynomial();
			BinaryPolynomial x1 = new BinaryPolynomial();
			BinaryPolynomial x2 = new BinaryPolynomial();

			BinaryPolynomial.Copy(ref u, divisor); // u = a
			BinaryPolynomial.Copy(ref v, modulus); // v = m
			BinaryPolynomial.Copy(ref x1, value); // x1 = X
			SetZero(ref x2, modulus); // x2 = zero
			while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
				while ((u.Words[0] & 1) == 0) {
					HalveModP(u, modulus, ref u);
					HalveModP(x1, modulus, ref x1);
				}
				while ((v.Words[0] & 1) == 0) {
					HalveModP(v, modulus, ref v);
					HalveModP(x2, modulus, ref x2);
				}
				// The larger of u and v loses the smaller, and its partner gets the same step so
				// the invariant holds; both are odd at this point, so the difference is even and
				// the next pass halves it again.
				if (CompareWords(u, v, modulus) >= 0) {
					SubtractMod(u, v, modulus, ref u); // u = u - v
					SubtractMod(x1, x2, modulus, ref x1); // x1 = x1 - x2
				} else {
					SubtractMod(v, u, modulus, ref v); // v = v - u
					SubtractMod(x2, x1, modulus, ref x2); // x2 = x2 - x1
				}
			}
			// u = 1 means x1·divisor ≡ value; otherwise v is one and x2 holds the quotient.
			if (IsOne(u, modulus)) {
				BinaryPolynomial.Copy(ref result, x1); // x = x1
			} else {
				BinaryPolynomial.Copy(ref result, x2); // x = x2
			}
			result.UsedWords = modulus.UsedWords;
		}

		/**
		 * Square root modulo a prime.
		 */
		public static bool TrySquareRoot(BinaryPolynomial value, BinaryPolynomial modulus,
			int curve, ref BinaryPolynomial result) {
			bool found = false;

			// For a modulus ≡ 3 (mod 4) the candidate is value^((p+1)/4), because p = 4k+3 makes
			// (p >> 2) + 1 = k + 1 = (p+1)/4. Modulo 7 with value 2 the exponent is 2 and the
			// candidate is 4, and 4² = 16 ≡ 2; a value without a root gives a candidate whose
			// square differs, and result is left untouched.
			if ((modulus.Words[0] & 3) == 3) {
				BinaryPolynomial root = new BinaryPolynomial();
				BinaryPolynomial exponent = new BinaryPolynomial();
				BinaryPolynomial temp0 = new BinaryPolynomial();
				BinaryPolynomial temp1 = new BinaryPolynomial();
				BinaryPolynomial check = new BinaryPolynomial();
				BinaryPolynomial.Copy(ref exponent, modulus);
				// ShiftRight and Increment are applied to a copy of the modulus to form the exponent; the result is
				// checked by squaring rather than trusted directly.
				BinaryPolynomial.ShiftRight(exponent, 2);
				BinaryPolynomial.Increment(exponent);
				PowerModP(value, exponent, modulus, ref root);

				SquareModP(root, modulus, temp0, temp1, curve, ref check);
				found = (CompareWords(value, check, modulus) == 0);
				if (found) {
					BinaryPolynomial.Copy(ref result, root);
				}
			} else if ((modulus.Words[0] & 7) == 5) {
				BinaryPolynomial exponent = new BinaryPolynomial();
				BinaryPolynomial temp0 = new BinaryPolynomial();
				BinaryPolynomial temp1 = new BinaryPolynomial();
				BinaryPolynomial candidate = new BinaryPolynomial();
				BinaryPolynomial doubled = new BinaryPolynomial();
				BinaryPolynomial power = new BinaryPolynomial();

				// Branch for a modulus ≡ 5 (mod 8): with γ = (2v)^((p−5)/8), where p >> 3 equals
				// (p−5)/8 here, and i = 2v·γ², the candidate is v·γ·(i − 1). Modulo 13 with value
				// 3: exponent 1, γ = 6, γ² ≡ 10, i ≡ 8, (i − 1)·γ = 42 ≡ 3, candidate 3·3 = 9, and
				// 9² = 81 ≡ 3. The exponent variable is reused as scratch once the power is taken.
				BinaryPolynomial.Copy(ref exponent, modulus);
				BinaryPolynomial.ShiftRight(exponent, 3);
				AddMod(value, value, modulus, ref doubled);
				PowerModP(doubled, exponent, modulus, ref candidate);

				SquareModP(candidate, modulus, temp0, temp1, curve, ref exponent);
				MultiplyModP(doubled, exponent, modulus, temp0, temp1, curve, ref power);
				SetOne(ref temp0, modulus);
				SubtractMod(power, temp0, modulus, ref power);
				MultiplyModP(power, candidate, modulus, temp0, temp1, curve, ref exponent);
				MultiplyModP(exponent, value, modulus, temp0, temp1, curve, ref candidate);
				SquareModP(candidate, modulus, temp0, temp1, curve, ref exponent);
				found = (CompareWords(exponent, value, modulus) == 0);
				if (found) {
					BinaryPolynomial.Copy(ref result, candidate);
				}
			} else if ((modulus.Words[0] & 3) == 1) {
				// Remaining case, a modulus ≡ 1 (mod 8): draws random seeds P and runs TryFindRoot
				// with Q = value up to index (p+1)/2. When the resulting V satisfies V² ≡ 4·value,
				// V/2 is the root.
				BinaryPolynomial square = new BinaryPolynomial();
				BinaryPolynomial temp0 = new BinaryPolynomial();
				BinaryPolynomial temp1 = new BinaryPolynomial();
				BinaryPolynomial quadruple = new BinaryPolynomial();
				BinaryPolynomial sequenceA = new BinaryPolynomial();
				BinaryPolynomial seed = new BinaryPolynomial();
				BinaryPolynomial copy = new BinaryPolynomial();
				BinaryPolynomial sequenceB = new BinaryPolynomial();
				BinaryPolynomial order = new BinaryPolynomial();
				while (true) {
					// Randomize fills seed with modulus.UsedWords random words, and ReduceModP brings it into
					// range before use.
					BinaryPolynomial.Randomize(seed, modulus.UsedWords);
					ReduceModP(ref seed, modulus, temp0, temp1, curve);
					BinaryPolynomial.Copy(ref copy, value);
					// (p >> 1) + 1 equals (p+1)/2 for an odd modulus.
					BinaryPolynomial.Copy(ref order, modulus);
					BinaryPolynomial.ShiftRightOne(order);
					BinaryPolynomial.Increment(order);
					// A zero discriminant for this seed moves on to a new seed.
					if (!TryFindRoot(order, seed, copy, modulus, curve, ref sequenceA, ref sequenceB)) {
						continue;
					}
					// 4·value is built by doubling twice with AddMod; V² equal to it means (V/2)²
					// = value, so HalveModP yields the root directly.
					SquareModP(sequenceB, modulus, temp0, temp1, curve, ref square);
					AddMod(copy, copy, modulus, ref quadruple);
					AddMod(quadruple, quadruple, modulus, ref quadruple);
					if (CompareWords(square, quadruple, modulus) == 0) {
						HalveModP(sequenceB, modulus, ref result);
						return true;
					}
					// U = 1 decides nothing and draws a new seed; U + 1 = 0 also loops again, and
					// any other U returns false without writing result.
					if (IsOne(sequenceA, modulus)) {
						continue;
					}
					SetOne(ref temp0, modulus);
					AddMod(sequenceA, temp0, modulus, ref quadruple);
					if (!IsZero(quadruple, modulus)) {
						return false;
					}
				}
			}
			// An even modulus matches none of the branches and returns false.
			return found;
		}

		/**
		 * Compute 1 / value modulo an odd modulus.
		 */
		public static void ModInverseP(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// Same binary extended Euclid as DivideModP with numerator 1: y1·value ≡ x1 and
			// y2·value ≡ x2 modulo the modulus throughout, so when x1 or x2 becomes one its
			// partner is the inverse. value must be nonzero and coprime to the odd modulus; modulo
			// 7, value 3 gives 5 because 3·5 = 15 ≡ 1.
			BinaryPolynomial x1 = new BinaryPolynomial();
			BinaryPolynomial x2 = new BinaryPolynomial();
			BinaryPolynomial y1 = new BinaryPolynomial();
			BinaryPolynomial y2 = new BinaryPolynomial();

			BinaryPolynomial.Copy(ref x1, value); // x1 = a
			BinaryPolynomial.Copy(ref x2, modulus); // x2 = m
			SetOne(ref y1, modulus); // y1 = 1
			SetZero(ref y2, modulus); // y2 = 0

			while (!IsOne(x1, modulus) && !IsOne(x2, modulus)) {
				while ((x1.Words[0] & 1) == 0) {
					HalveModP(x1, modulus, ref x1);
					HalveModP(y1, modulus, ref y1);
				}

				while ((x2.Words[0] & 1) == 0) {
					HalveModP(x2, modulus, ref x2);
					HalveModP(y2, modulus, ref y2);
				}
				if (CompareWords(x1, x2, modulus) >= 0) {
					SubtractMod(x1, x2, modulus, ref x1);
					SubtractMod(y1, y2, modulus, ref y1);
				} else {
					SubtractMod(x2, x1, modulus, ref x2);
					SubtractMod(y2, y1, modulus, ref y2);
				}
			}
			if (IsOne(x1, modulus)) {
				BinaryPolynomial.Copy(ref result, y1);
			} else {
				BinaryPolynomial.Copy(ref result, y2);
			}
			result.UsedWords = modulus.UsedWords;
		}

		/// <summary>
		/// Computes the sequences U and V defined by P = seed and Q = value, with D = P² − 4Q, at
		/// the index given by exponent; sequenceA ends as U and sequenceB as V. It starts from U =
		/// 1, V = P (index 1). Each remaining bit doubles the index with U₂ₖ = Uₖ·Vₖ and V₂ₖ = (Vₖ²
		/// + D·Uₖ²)/2, and a set bit then steps to k+1 with Uₖ₊₁ = (P·Uₖ + Vₖ)/2 and Vₖ₊₁ = (P·Vₖ +
		/// D·Uₖ)/2. Returns false without iterating when D is zero.
		/// </summary>
		public static bool TryFindRoot(BinaryPolynomial exponent, BinaryPolynomial seed, BinaryPolynomial value,
			BinaryPolynomial modulus, int curve, ref BinaryPolynomial sequenceA, ref BinaryPolynomial sequenceB) {
			BinaryPolynomial square = new BinaryPolynomial();
			BinaryPolynomial temp0 = new BinaryPolynomial();
			BinaryPolynomial temp1 = new BinaryPolynomial();
			BinaryPolynomial product = new BinaryPolynomial();
			BinaryPolynomial discriminant = new BinaryPolynomial();

			SetOne(ref sequenceA, modulus);
			BinaryPolynomial.Copy(ref sequenceB, seed);

			// D = seed² − 4·value, with 4·value made by two AddMod doublings in temp0.
			SquareModP(seed, modulus, temp0, temp1, curve, ref discriminant);
			AddMod(value, value, modulus, ref temp0);
			AddMod(temp0, temp0, modulus, ref temp0);
			SubtractMod(discriminant, temp0, modulus, ref discriminant);
			if (IsZero(discriminant, modulus)) {
				return false;
			}

			// Starts one below the top bit, which is always set and matches the initial index 1.
			// For exponent 5 (101): index 1 doubles to 2 (bit 1 clear), then doubles to 4 and
			// steps to 5 (bit 0 set).
			for (int bit = BinaryPolynomial.BitLength(exponent) - 2; bit >= 0; bit--) {
				// The new U and V are built in product and square and copied afterwards, because
				// both doubling formulas read the old U and V.
				SquareModP(sequenceA, modulus, temp0, temp1, curve, ref square);
				MultiplyModP(square, discriminant, modulus, temp0, temp1, curve, ref product);
				SquareModP(sequenceB, modulus, temp0, temp1, curve, ref square);
				AddMod(square, product, modulus, ref temp0);
				HalveModP(temp0, modulus, ref square);
				MultiplyModP(sequenceA, sequenceB, modulus, temp0, temp1, curve, ref product);
				BinaryPolynomial.Copy(ref sequenceA, product);
				BinaryPolynomial.Copy(ref sequenceB, square);
				// The step to k+1 likewise fills product (new V) and square (new U) before
				// copying, since each formula needs both old values.
				if (BinaryPolynomial.TestBit(exponent, bit)) {
					MultiplyModP(discriminant, sequenceA, modulus, temp0, temp1, curve, ref square);
					MultiplyModP(seed, sequenceB, modulus, temp0, temp1, curve, ref product);
					AddMod(product, square, modulus, ref temp0);
					HalveModP(temp0, modulus, ref product);
					MultiplyModP(seed, sequenceA, modulus, temp0, temp1, curve, ref square);
					AddMod(square, sequenceB, modulus, ref temp0);
					HalveModP(temp0, modulus, ref square);
					BinaryPolynomial.Copy(ref sequenceA, square);
					BinaryPolynomial.Copy(ref sequenceB, product);
				}
			}
			return true;
		}

		/// <summary>
		/// Doubles a Jacobian point for a general a: M = 3X² + a·Z⁴, Z' = 2YZ, X' = M² - 8XY², Y' =
		/// M(4XY² - X') - 8Y⁴; pointX.UsedWords of 0 marks the point at infinity.
		/// </summary>
		public static void JacobianDouble(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial pointZ, BinaryPolynomial modulus,
			BinaryPolynomial curveA, int curve, BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
			// An x with UsedWords 0 is the point at infinity; only resultX is marked, and resultY
			// and resultZ keep whatever they held.
			if (pointX.UsedWords == 0) {
				resultX.UsedWords = 0;
				return;
			}

			// temps must hold at least six polynomials: four working values and two scratch values
			// passed to every reduction.
			BinaryPolynomial t0 = temps[0];
			BinaryPolynomial t1 = temps[1];
			BinaryPolynomial t2 = temps[2];
			BinaryPolynomial t3 = temps[3];
			BinaryPolynomial scratch0 = temps[4];
			BinaryPolynomial scratch1 = temps[5];

			// t0 = a·Z⁴ through Z² and Z⁴; for a = 0 the term is zero and both squarings are
			// skipped.
			if (!IsZero(curveA, modulus)) {
				SquareModP(pointZ, modulus, scratch0, scratch1, curve, ref t0);
				SquareModP(t0, modulus, scratch0, scratch1, curve, ref t2);
				MultiplyModP(curveA, t2, modulus, scratch0, scratch1, curve, ref t0);
			} else {
				SetZero(ref t0, modulus);
			}

			// t2 becomes M: 3X² is formed as X² + X² + X² with two AddMod calls, then a·Z⁴ is
			// added.
			SquareModP(pointX, modulus, scratch0, scratch1, curve, ref t1);
			AddMod(t1, t1, modulus, ref t2);
			AddMod(t2, t1, modulus, ref t1);
			AddMod(t0, t1, modulus, ref t2);
			// resultZ = 2Y·Z is written before t0 is reused, and resultY holds 4Y² and then 8Y⁴
			// (16Y⁴ halved) as a temporary.
			AddMod(pointY, pointY, modulus, ref t0);
			MultiplyModP(t0, pointZ, modulus, scratch0, scratch1, curve, ref resultZ);
			SquareModP(t0, modulus, scratch0, scratch1, curve, ref resultY);
			// t3 = 4Y²·X, shared by the X' and Y' formulas.
			MultiplyModP(resultY, pointX, modulus, scratch0, scratch1, curve, ref t3);
			SquareModP(resultY, modulus, scratch0, scratch1, curve, ref t0);
			HalveModP(t0, modulus, ref resultY);
			SquareModP(t2, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(t3, t3, modulus, ref t1);
			SubtractMod(t0, t1, modulus, ref resultX);
			SubtractMod(t3, resultX, modulus, ref t0);
			MultiplyModP(t0, t2, modulus, scratch0, scratch1, curve, ref t1);
			SubtractMod(t1, resultY, modulus, ref t0);

			// Y' is built in t0 and copied last because resultY still held 8Y⁴ for the final
			// subtraction.
			BinaryPolynomial.Copy(ref resultY, t0);
		}

		/// <summary>
		/// Jacobian doubling for a = −3: M = 3X² − 3Z⁴ is computed as 3·(X − Z²)(X + Z²), so no
		/// a·Z⁴ product is needed, and the steps after M match JacobianDouble. Uses temps[0..5];
		/// scratch0 holds 2·(X − Z²)(X + Z²) once as a plain temporary before it goes back to
		/// scratch use.
		/// </summary>
		public static void JacobianDoubleAMinus3(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial pointZ, BinaryPolynomial modulus, int curve,
			BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
			BinaryPolynomial t0, t1, t2, t3, scratch0, scratch1;

			if (pointX.UsedWords == 0) {
				resultX.UsedWords = 0;
				return;
			}
			t0 = temps[0];
			t1 = temps[1];
			t2 = temps[2];
			t3 = temps[3];
			scratch0 = temps[4];
			scratch1 = temps[5];

			SquareModP(pointZ, modulus, scratch0, scratch1, curve, ref t0);
			SubtractMod(pointX, t0, modulus, ref t2);
			AddMod(pointX, t0, modulus, ref t1);
			MultiplyModP(t1, t2, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(t0, t0, modulus, ref scratch0);
			AddMod(scratch0, t0, modulus, ref t2);
			AddMod(pointY, pointY, modulus, ref t0);
			MultiplyModP(t0, pointZ, modulus, scratch0, scratch1, curve, ref resultZ);
			SquareModP(t0, modulus, scratch0, scratch1, curve, ref resultY);
			MultiplyModP(resultY, pointX, modulus, scratch0, scratch1, curve, ref t3);
			SquareModP(resultY, modulus, scratch0, scratch1, curve, ref t0);
			HalveModP(t0, modulus, ref resultY);
			SquareModP(t2, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(t3, t3, modulus, ref t1);
			SubtractMod(t0, t1, modulus, ref resultX);
			SubtractMod(t3, resultX, modulus, ref t0);

			MultiplyModP(t0, t2, modulus, scratch0, scratch1, curve, ref t1);
			SubtractMod(t1, resultY, modulus, ref t0);
			BinaryPolynomial.Copy(ref resultY, t0);
		}

		/// <summary>
		/// Adds an affine point (x2, y2) to a Jacobian point (x1, y1, z1). With U = x2·z1² and S =
		/// y2·z1³, H = U − x1 and R = S − y1, the result is Z3 = z1·H, X3 = R² − H³ − 2·x1·H² and
		/// Y3 = R·(x1·H² − X3) − y1·H³. temps must hold seven polynomials.
		/// </summary>
		public static void JacobianAddAffine(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2,
			BinaryPolynomial y2, BinaryPolynomial modulus, int curve, BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY,
			ref BinaryPolynomial resultZ) {
			// When either point is at infinity the result is the other point; the affine point is
			// lifted with Z = 1.
			if (x2.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x1);
				BinaryPolynomial.Copy(ref resultY, y1);
				BinaryPolynomial.Copy(ref resultZ, z1);
				return;
			}
			if (x1.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x2);
				BinaryPolynomial.Copy(ref resultY, y2);
				SetOne(ref resultZ, modulus);
				return;
			}

			BinaryPolynomial t0 = temps[0];
			BinaryPolynomial t1 = temps[1];
			BinaryPolynomial t2 = temps[2];
			BinaryPolynomial t3 = temps[3];
			BinaryPolynomial t4 = temps[4];
			BinaryPolynomial scratch0 = temps[5];
			BinaryPolynomial scratch1 = temps[6];

			SquareModP(z1, modulus, scratch0, scratch1, curve, ref t1);
			MultiplyModP(t1, z1, modulus, scratch0, scratch1, curve, ref t2);
			MultiplyModP(t1, x2, modulus, scratch0, scratch1, curve, ref t0);
			SubtractMod(t0, x1, modulus, ref t1);
			MultiplyModP(t2, y2, modulus, scratch0, scratch1, curve, ref t0);
			SubtractMod(t0, y1, modulus, ref t2);

			// H = 0 means equal affine x. If R = 0 as well the points are equal and (x2, y2, 1) is
			// doubled; otherwise they are negatives and the sum is the point at infinity.
			if (IsZero(t1, modulus)) {
				if (IsZero(t2, modulus)) {
					BinaryPolynomial one = new BinaryPolynomial();
					SetOne(ref one, modulus);
					JacobianDoubleAMinus3(x2, y2, one, modulus, curve, temps, ref resultX, ref resultY, ref resultZ);
					return;
				}
				resultX.UsedWords = 0;
				return;
			}

			// After the copy, t3 holds x1·H² and t4 holds H³, and t1 becomes 2·x1·H² for X3.
			MultiplyModP(z1, t1, modulus, scratch0, scratch1, curve, ref resultZ);
			SquareModP(t1, modulus, scratch0, scratch1, curve, ref t3);
			MultiplyModP(t3, t1, modulus, scratch0, scratch1, curve, ref t4);
			MultiplyModP(t3, x1, modulus, scratch0, scratch1, curve, ref t0);
			BinaryPolynomial.Copy(ref t3, t0);
			AddMod(t3, t3, modulus, ref t1);
			SquareModP(t2, modulus, scratch0, scratch1, curve, ref resultX);
			SubtractMod(resultX, t1, modulus, ref t0);
			SubtractMod(t0, t4, modulus, ref resultX);
			SubtractMod(t3, resultX, modulus, ref t0);
			MultiplyModP(t0, t2, modulus, scratch0, scratch1, curve, ref t3);
			MultiplyModP(t4, y1, modulus, scratch0, scratch1, curve, ref t0);
			SubtractMod(t3, t0, modulus, ref resultY);
		}

		/// <summary>
		/// Affine doubling with slope λ = (3x² + a)/(2y) via DivideModP, x' = λ² − 2x and y' = λ(x
		/// − x') − y. The point at infinity, or y = 0 where the tangent is vertical, gives
		/// resultX.UsedWords = 0.
		/// </summary>
		public static void AffineDouble(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, BinaryPolynomial curveA,
			int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
			BinaryPolynomial t0, t1, slope, scratch0, scratch1;

			if (pointX.UsedWords == 0 || IsZero(pointY, modulus)) {
				resultX.UsedWords = 0;
				return;
			}

			t0 = new BinaryPolynomial();
			t1 = new BinaryPolynomial();
			slope = new BinaryPolynomial();
			scratch0 = new BinaryPolynomial();
			scratch1 = new BinaryPolynomial();

			SquareModP(pointX, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(t0, t0, modulus, ref t1);
			AddMod(t1, t0, modulus, ref slope);
			AddMod(slope, curveA, modulus, ref t1);
			AddMod(pointY, pointY, modulus, ref t0);

			DivideModP(t1, t0, modulus, ref slope);
			SquareModP(slope, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(pointX, pointX, modulus, ref t1);
			SubtractMod(t0, t1, modulus, ref resultX);
			SubtractMod(pointX, resultX, modulus, ref t0);
			MultiplyModP(slope, t0, modulus, scratch0, scratch1, curve, ref t1);
			SubtractMod(t1, pointY, modulus, ref resultY);
		}

		/// <summary>
		/// Affine addition with λ = (y2 − y1)/(x2 − x1), x3 = λ² − x1 − x2 and y3 = λ(x1 − x3) −
		/// y1; after the division, dx is reused for λ² and then for x1 − x3.
		/// </summary>
		public static void AffineAdd(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial modulus,
			BinaryPolynomial curveA, int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {

			if (x1.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x2);
				BinaryPolynomial.Copy(ref resultY, y2);
				return;
			}

			if (x2.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x1);
				BinaryPolynomial.Copy(ref resultY, y1);
				return;
			}

			BinaryPolynomial t0 = new BinaryPolynomial();
			BinaryPolynomial dx = new BinaryPolynomial();
			BinaryPolynomial dy = new BinaryPolynomial();
			BinaryPolynomial slope = new BinaryPolynomial();
			BinaryPolynomial scratch0 = new BinaryPolynomial();
			BinaryPolynomial scratch1 = new BinaryPolynomial();

			SubtractMod(x2, x1, modulus, ref dx);
			SubtractMod(y2, y1, modulus, ref dy);

			// Equal x with equal y is the same point and goes to AffineDouble; equal x with
			// different y gives the point at infinity.
			if (IsZero(dx, modulus)) {
				if (IsZero(dy, modulus)) {
					AffineDouble(x1, y1, modulus, curveA, curve, ref resultX, ref resultY);
				} else {
					resultX.UsedWords = 0;
				}
				return;
			}

			DivideModP(dy, dx, modulus, ref slope);
			SquareModP(slope, modulus, scratch0, scratch1, curve, ref dx);
			SubtractMod(dx, x1, modulus, ref t0);
			SubtractMod(t0, x2, modulus, ref resultX);
			SubtractMod(x1, resultX, modulus, ref dx);
			MultiplyModP(slope, dx, modulus, scratch0, scratch1, curve, ref t0);
			SubtractMod(t0, y1, modulus, ref resultY);
		}

		/// <summary>
		/// Converts with x = X/Z² and y = Y/Z³ from a single ModInverseP. resultX first holds Z⁻³
		/// for the y product and is overwritten with x afterwards, so y must be computed first. Z
		/// must be nonzero, which ScalarMultiply checks before calling.
		/// </summary>
		public static void JacobianToAffine(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial pointZ, BinaryPolynomial modulus, int curve,
			ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
			BinaryPolynomial zInverse = new BinaryPolynomial();
			BinaryPolynomial zInverseSquared = new BinaryPolynomial();
			BinaryPolynomial scratch0 = new BinaryPolynomial();
			BinaryPolynomial scratch1 = new BinaryPolynomial();

			ModInverseP(pointZ, modulus, ref zInverse);
			SquareModP(zInverse, modulus, scratch0, scratch1, curve, ref zInverseSquared);
			MultiplyModP(zInverse, zInverseSquared, modulus, scratch0, scratch1, curve, ref resultX);
			MultiplyModP(pointY, resultX, modulus, scratch0, scratch1, curve, ref resultY);
			MultiplyModP(pointX, zInverseSquared, modulus, scratch0, scratch1, curve, ref resultX);
		}

		/**
		 * Multiply a point by a scalar.
		 */
		public static void ScalarMultiply(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, BinaryPolynomial curveA, BinaryPolynomial scalar,
			int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
			BinaryPolynomial accX = new BinaryPolynomial();
			BinaryPolynomial accY = new BinaryPolynomial();
			BinaryPolynomial accZ = new BinaryPolynomial();
			BinaryPolynomial sumX = new BinaryPolynomial();
			BinaryPolynomial sumY = new BinaryPolynomial();
			BinaryPolynomial sumZ = new BinaryPolynomial();

			// Seven temporaries cover JacobianAddAffine, the largest user; the doubling routines
			// use the first six.
			BinaryPolynomial[] temps = new BinaryPolynomial[7]; // Temporaries array
			int bit = 0;
			while (bit < temps.Length) {
				temps[bit] = new BinaryPolynomial();
				bit++;
			}

			// accX serves as scratch for a + 3; if that is zero then a ≡ −3 and
			// JacobianDoubleAMinus3 is used for every doubling.
			SetWord(ref accX, modulus, 3);
			AddMod(curveA, accX, modulus, ref accX);
			bool aIsMinusThree = IsZero(accX, modulus);
			// The accumulator starts at infinity; accY and accZ need no value because
			// JacobianAddAffine returns (x2, y2, 1) for an infinite first point. A zero scalar
			// skips both the loop and the final addition and ends at infinity.
			accX.UsedWords = 0;
			// Left-to-right double-and-add: for each bit from the top down to bit 1 the base point
			// is added when the bit is set, and the sum is then doubled; bit 0 gets only the
			// addition below. For scalar 5 (101): bit 2 gives P, doubled to 2P; bit 1 keeps 2P,
			// doubled to 4P; bit 0 adds P for 5P.
			for (bit = BinaryPolynomial.BitLength(scalar) - 1; bit >= 1; bit--) {
				if (BinaryPolynomial.TestBit(scalar, bit)) {
					JacobianAddAffine(accX, accY, accZ, pointX, pointY, modulus, curve, temps, ref sumX, ref sumY, ref sumZ);
				} else {
					BinaryPolynomial.Copy(ref sumX, accX);
					BinaryPolynomial.Copy(ref sumY, accY);
					BinaryPolynomial.Copy(ref sumZ, accZ);
				}
				if (aIsMinusThree) {
					JacobianDoubleAMinus3(sumX, sumY, sumZ, modulus, curve, temps, ref accX, ref accY, ref accZ);
				} else {
					JacobianDouble(sumX, sumY, sumZ, modulus, curveA, curve, temps, ref accX, ref accY, ref accZ);
				}
			}
			if (BinaryPolynomial.TestBit(scalar, 0)) {
				JacobianAddAffine(accX, accY, accZ, pointX, pointY, modulus, curve, temps, ref sumX, ref sumY, ref sumZ);
				BinaryPolynomial.Copy(ref accX, sumX);
				BinaryPolynomial.Copy(ref accY, sumY);
				BinaryPolynomial.Copy(ref accZ, sumZ);
			}

			// Infinity or a zero Z gives resultX.UsedWords = 0 with resultY zero; otherwise the
			// one inversion happens here in JacobianToAffine.
			if (accX.UsedWords == 0 || IsZero(accZ, modulus)) {
				resultX.UsedWords = 0;
				SetZero(ref resultY, modulus);
			} else {
				JacobianToAffine(accX, accY, accZ, modulus, curve, ref resultX, ref resultY);
			}
		}

		/// <summary>
		/// Recovers y on y² = x³ + a·x + b from x and a parity bit. The right side is built,
		/// TrySquareRoot finds a root r, and p − r is used when r's low bit differs from yBit,
		/// since r and p − r have opposite parity for an odd modulus. result is left untouched when
		/// no root exists.
		/// </summary>
		public static bool TryDecompressPrimePoint(int yBit, BinaryPolynomial pointX, BinaryPolynomial curveA,
			BinaryPolynomial curveB, BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {
			BinaryPolynomial t0 = new BinaryPolynomial();
			BinaryPolynomial scratch0 = new BinaryPolynomial();
			BinaryPolynomial scratch1 = new BinaryPolynomial();
			BinaryPolynomial rhs = new BinaryPolynomial();

			MultiplyModP(pointX, pointX, modulus, scratch0, scratch1, curve, ref t0);
			MultiplyModP(t0, pointX, modulus, scratch0, scratch1, curve, ref rhs);
			MultiplyModP(curveA, pointX, modulus, scratch0, scratch1, curve, ref t0);
			AddMod(rhs, t0, modulus, ref rhs);
			AddMod(rhs, curveB, modulus, ref rhs);
			bool found = TrySquareRoot(rhs, modulus, curve, ref t0);
			if (found) {
				if ((t0.Words[0] & 1) != yBit) {
					SubtractMod(modulus, t0, modulus, ref result);
				} else {
					BinaryPolynomial.Copy(ref result, t0);
				}
			}
			return found;
		}

		/// <summary>
		/// Tests y² ≡ x³ + a·x + b, comparing over the modulus-sized word range.
		/// </summary>
		public static bool IsOnPrimeCurve(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA,
			BinaryPolynomial curveB, BinaryPolynomial modulus, int curve) {
			BinaryPolynomial rhs = new BinaryPolynomial();
			BinaryPolynomial scratch0 = new BinaryPolynomial();
			BinaryPolynomial scratch1 = new BinaryPolynomial();
			BinaryPolynomial term = new BinaryPolynomial();

			SquareModP(pointX, modulus, scratch0, scratch1, curve, ref rhs);
			MultiplyModP(rhs, pointX, modulus, scratch0, scratch1, curve, ref term);
			MultiplyModP(pointX, curveA, modulus, scratch0, scratch1, curve, ref rhs);
			AddMod(rhs, term, modulus, ref rhs);
			AddMod(rhs, curveB, modulus, ref rhs);
			SquareModP(pointY, modulus, scratch0, scratch1, curve, ref term);
			return CompareWords(rhs, term, modulus) == 0;
		}

		/// <summary>
		/// Word-wise XOR, which is both addition and subtraction for binary-field elements; each
		/// word is read before it is written, so result may be the same object as left or right, as
		/// many callers rely on.
		/// </summary>
		public static void XorInto(BinaryPolynomial left, BinaryPolynomial right,
			BinaryPolynomial modulus, ref BinaryPolynomial result) {
			result.UsedWords = modulus.UsedWords;

			int i = 0;
			while (i < result.UsedWords) {
				result.Words[i] = left.Words[i] ^ right.Words[i];
				i++;
			}
		}

		/**
		 * Modular reduction
		 */
		public static void ReduceDispatch(ref BinaryPolynomial value, BinaryPolynomial modulus, int curve) {
			// Codes 24838–24842 pick the fixed-polynomial folding routines, each of which sets its
			// own word count; any other code runs ReduceGeneric against the given modulus.
			switch (curve) {
			case 24838:
				ReduceK163(value);
				break;
			case 24839:
				ReduceK233(value);
				break;
			case 24840:
				ReduceK283(value);
				break;
			case 24841:
				ReduceK409(value);
				break;
			case 24842:
				ReduceK571(value);
				break;
			default:
				ReduceGeneric(value, modulus);
				break;
			}
		}

		/// <summary>
		/// Polynomial long division by XOR: the modulus is shifted left until its top bit lines up
		/// with value's top bit, and at each position from there down, a set bit in value is
		/// cancelled with the aligned copy. For value x⁴ (bit length 5) and modulus x² + x + 1 (bit
		/// length 3) the difference is 2; XOR with x⁴ + x³ + x² leaves x³ + x², XOR with x³ + x² +
		/// x leaves x, and bit 2 is clear, so the remainder is x.
		/// </summary>
		public static void ReduceGeneric(BinaryPolynomial value, BinaryPolynomial modulus) {
			BinaryPolynomial shifted = new BinaryPolynomial();
			int shift, i, difference;
			int degree = BinaryPolynomial.BitLength(modulus);

			difference = BinaryPolynomial.BitLength(value) - degree;
			// A value already shorter than the modulus is only resized to modulus.UsedWords.
			if (difference < 0) {
				value.UsedWords = modulus.UsedWords;
				return;
			}
			BinaryPolynomial.ShiftLeft(modulus, difference, shifted);

			for (shift = difference; shift >= 1; shift--) {
				if (BinaryPolynomial.TestBit(value, shift + degree - 1)) {
					i = 0;
					while (i < shifted.UsedWords) {
						value.Words[i] = value.Words[i] ^ shifted.Words[i];
						i++;
					}
				}
				BinaryPolynomial.ShiftRight(shifted, 1);
			}

			// The last alignment, the modulus itself after all the right shifts, is tested after
			// the loop.
			if (BinaryPolynomial.TestBit(value, degree - 1)) {
				i = 0;
				while (i < shifted.UsedWords) {
					value.Words[i] = value.Words[i] ^ shifted.Words[i];
					i++;
				}
			}
			value.UsedWords = modulus.UsedWords;
		}

		/// <summary>
		/// Carry-less product by a comb method: in pass b (0–31), the current shifted copy of left,
		/// which is left·x^b, is XORed into result at word offset j for every word j of right whose
		/// bit b is set, and the copy is then shifted by one bit. After 32 passes every bit of
		/// right has contributed, and ReduceDispatch folds the double-length result. shifted is
		/// caller scratch overwritten with left; result is cleared first, so it must be neither
		/// left nor right.
		/// </summary>
		public static void MultiplyBitwise(BinaryPolynomial left, BinaryPolynomial right,
			BinaryPolynomial modulus, int curve, ref BinaryPolynomial shifted, ref BinaryPolynomial result) {

			SetZero(ref result, modulus);
			// The product of two polynomials of left.UsedWords words needs up to twice as many words; the
			// extra word absorbs bits shifted out while shifted grows in the loop below.
			result.UsedWords = (left.UsedWords << 1) + 1;
			int bit = 0;
			while (bit < result.UsedWords) {
				result.Words[bit] = 0;
				bit++;
			}
			BinaryPolynomial.Copy(ref shifted, left);

			uint mask = 1;
			bit = 0;
			while (bit < 32) {
				int word = 0;
				while (word < right.UsedWords) {
					if ((right.Words[word] & mask) != 0) {
						int i = 0;
						while (i < shifted.UsedWords) {
							result.Words[i + word] = result.Words[i + word] ^ shifted.Words[i];
							i++;
						}
					}
					word++;
				}
				BinaryPolynomial.ShiftLeftOne(shifted);
				mask <<= 1;
				bit++;
			}
			// Reduction runs once on the full double-length product, so result must hold all words
			// up to result.UsedWords before this call.
			ReduceDispatch(ref result, modulus, curve);
		}

		/// <summary>
		/// Used wherever the binary-field code needs a square. Each input word i is split into its
		/// four bytes, each byte is looked up in SpreadTable, and two lookups fill the low and high
		/// 16-bit halves of output words 2i and 2i+1; ReduceDispatch then folds the 2n-word result.
		/// result needs room for twice value.UsedWords words and must not be value, since words are
		/// written ahead of the reads.
		/// </summary>
		public static void SquareSpread(BinaryPolynomial value, BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {

			result.UsedWords = value.UsedWords << 1;

			int i = 0;
			while (i < value.UsedWords) {
				result.Words[i << 1] = SpreadTable[value.Words[i] & 0xff] | (SpreadTable[(value.Words[i] >> 8) & 0xff] << 16);
				result.Words[(i << 1) + 1] = SpreadTable[(value.Words[i] >> 16) & 0xff] | (SpreadTable[(value.Words[i] >> 24) & 0xff] << 16);
				i++;
			}
			ReduceDispatch(ref result, modulus, curve);
		}

		/// <summary>
		/// Divides by x modulo a binary polynomial whose constant term is 1. An element with
		/// constant term 0 is shifted right one bit; otherwise the modulus is XORed in first to
		/// clear bit 0, and the sum is then shifted. Binary counterpart of HalveModP, used by
		/// DivideBinary and InvertBinary.
		/// </summary>
		public static void HalveModBinary(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {

			int i;
			if ((value.Words[0] & 1) == 0) {
				i = 0;
				while (i < modulus.UsedWords - 1) {
					result.Words[i] = (value.Words[i] >> 1) | (value.Words[i + 1] << 31);
					i++;
				}
				result.Words[modulus.UsedWords - 1] = value.Words[modulus.UsedWords - 1] >> 1;
			} else {
				i = 0;
				while (i < modulus.UsedWords - 1) {
					result.Words[i] = ((value.Words[i] ^ modulus.Words[i]) >> 1) | ((value.Words[i + 1] ^ modulus.Words[i + 1]) << 31);
					i++;
				}
				result.Words[modulus.UsedWords - 1] = (value.Words[modulus.UsedWords - 1] ^ modulus.Words[modulus.UsedWords - 1]) >> 1;
			}
		}

		/// <summary>
		/// Binary-field version of DivideModP using XOR in place of subtraction; gives value /
		/// divisor mod f.
		/// </summary>
		public static void DivideBinary(BinaryPolynomial value, BinaryPolynomial divisor, BinaryPolynomial modulus, ref BinaryPolynomial result) {
			// Keeps x1·divisor ≡ u·value and x2·divisor ≡ v·value modulo the polynomial, exactly
			// as in DivideModP; divisor must be nonzero for u or v to reach one.
			BinaryPolynomial u = new BinaryPolynomial();
			BinaryPolynomial v = new BinaryPolynomial();
			BinaryPolynomial x1 = new BinaryPolynomial();
			BinaryPolynomial x2 = new BinaryPolynomial();

			BinaryPolynomial.Copy(ref u, divisor); // u = a
			BinaryPolynomial.Copy(ref v, modulus); // v = m
			BinaryPolynomial.Copy(ref x1, value); // x1 = X
			x1.UsedWords = modulus.UsedWords;
			SetZero(ref x2, modulus); // x2 = 0

			while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
				while ((u.Words[0] & 1) == 0) {
					HalveModBinary(u, modulus, ref u);
					HalveModBinary(x1, modulus, ref x1);
				}
				while ((v.Words[0] & 1) == 0) {
					HalveModBinary(v, modulus, ref v);
					HalveModBinary(x2, modulus, ref x2);
				}
				// Only a strictly larger u takes the first branch, so equal u and v go to the
				// second; both are odd here, so the XOR clears bit 0 and the next pass halves the
				// result again.
				if (CompareWords(u, v, modulus) == 1) {
					XorInto(u, v, modulus, ref u);
					XorInto(x1, x2, modulus, ref x1);
				} else {
					XorInto(v, u, modulus, ref v);
					XorInto(x2, x1, modulus, ref x2);
				}
			}
			if (IsOne(u, modulus)) {
				BinaryPolynomial.Copy(ref result, x1); // x = x1
			} else {
				BinaryPolynomial.Copy(ref result, x2); // x = x2
			}
		}

		/// <summary>
		/// Binary-field inverse using the same loop as DivideBinary with numerator 1: y1·value ≡ x1
		/// and y2·value ≡ x2 throughout. value must be nonzero, and the callers in this class check
		/// that before passing an x coordinate or Z.
		/// </summary>
		public static void InvertBinary(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
			BinaryPolynomial x1 = new BinaryPolynomial();
			BinaryPolynomial x2 = new BinaryPolynomial();
			BinaryPolynomial y1 = new BinaryPolynomial();
			BinaryPolynomial y2 = new BinaryPolynomial();

			BinaryPolynomial.Copy(ref x1, value); // x1 = a
			BinaryPolynomial.Copy(ref x2, modulus); // x2 = m
			SetOne(ref y1, modulus);  // y1 = 1
			SetZero(ref y2, modulus);   // y2 = 0

			while (!IsOne(x1, modulus) && !IsOne(x2, modulus)) {
				while ((x1.Words[0] & 1) == 0) {
					HalveModBinary(x1, modulus, ref x1);
					HalveModBinary(y1, modulus, ref y1);
				}
				while ((x2.Words[0] & 1) == 0) {
					HalveModBinary(x2, modulus, ref x2);
					HalveModBinary(y2, modulus, ref y2);
				}
				if (CompareWords(x1, x2, modulus) == 1) {
					XorInto(x1, x2, modulus, ref x1);
					XorInto(y1, y2, modulus, ref y1);
				} else {
					XorInto(x2, x1, modulus, ref x2);
					XorInto(y2, y1, modulus, ref y2);
				}
			}
			if (IsOne(x1, modulus)) {
				BinaryPolynomial.Copy(ref result, y1);
			} else {
				BinaryPolynomial.Copy(ref result, y2);
			}
		}

		/// <summary>
		/// Computes z = β + β⁴ + β¹⁶ + … in (m − 1)/2 steps, where m is the field degree (the
		/// modulus bit length minus one); each step squares twice and adds β again. For m = 163 the
		/// bit length is 164 and the count is 163 &gt;&gt; 1 = 81. TrySolveQuadratic checks whether
		/// the result solves z² + z = β.
		/// </summary>
		public static void HalfTrace(BinaryPolynomial value, BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {

			int i, count;
			BinaryPolynomial square = new BinaryPolynomial();

			count = BinaryPolynomial.BitLength(modulus);
			count = (count - 1) >> 1;

			BinaryPolynomial.Copy(ref result, value);
			for (i = 0; i < count; i++) {

				SquareSpread(result, modulus, curve, ref square);
				SquareSpread(square, modulus, curve, ref result);
				XorInto(result, value, modulus, ref result);
			}
		}

		/**
		 * Binary square-and-multiply exponentiation.
		 */
		public static void ExponentiateBits(BinaryPolynomial value, BinaryPolynomial exponent,
			BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {

			// Left-to-right square-and-multiply, starting from value for the top exponent bit. For
			// exponent 5 (101): v, then bit 1 clear gives v², then bit 0 set gives v⁴·v = v⁵.
			// TryDecompressBinaryPoint passes 2^(m−1), which means m − 1 squarings and no
			// multiplications.
			BinaryPolynomial square = new BinaryPolynomial();
			BinaryPolynomial scratch = new BinaryPolynomial();
			BinaryPolynomial.Copy(ref result, value);
			for (int bit = BinaryPolynomial.BitLength(exponent) - 2; bit >= 0; bit--) {
				SquareSpread(result, modulus, curve, ref square);
				if (BinaryPolynomial.TestBit(exponent, bit)) {
					MultiplyBitwise(square, value, modulus, curve, ref scratch, ref result);
				} else {
					BinaryPolynomial.Copy(ref result, square);
				}
			}
		}

		/// <summary>
		/// Looks for z with z² + z = value. For odd degree m the half trace is tried and returned
		/// only if it passes that check. For even degree a random τ drives m − 1 steps that build z
		/// while the accumulator runs through value + value² + … + value^(2^(m−1)). A nonzero
		/// accumulator returns false, and a z with z² + z = 0 (z is 0 or 1) triggers a new τ.
		/// </summary>
		public static bool TrySolveQuadratic(BinaryPolynomial value, BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {

			int degree = BinaryPolynomial.BitLength(modulus) - 1;
			BinaryPolynomial solution = new BinaryPolynomial();
			BinaryPolynomial tau = new BinaryPolynomial();
			if ((degree & 1) == 1) {

				HalfTrace(value, modulus, curve, ref solution);
				SquareSpread(solution, modulus, curve, ref tau);
				XorInto(tau, solution, modulus, ref tau);
				if (CompareWords(value, tau, modulus) == 0) {
					BinaryPolynomial.Copy(ref result, solution);
					return true;
				}
			} else {

				BinaryPolynomial scratch = new BinaryPolynomial();
				BinaryPolynomial square = new BinaryPolynomial();
				BinaryPolynomial product = new BinaryPolynomial();
				BinaryPolynomial accumulator = new BinaryPolynomial();

				while (true) {
					BinaryPolynomial.Randomize(tau, modulus.UsedWords);
					// The random τ is reduced with the binary reduction so that it is a field
					// element.
					ReduceDispatch(ref tau, modulus, curve);
					SetZero(ref solution, modulus);
					BinaryPolynomial.Copy(ref accumulator, value);

					// Each step sets square = w², solution = τ·w² + solution² and accumulator = w²
					// + value, with w the previous accumulator.
					for (int i = 1; i <= degree - 1; i++) {

						SquareSpread(accumulator, modulus, curve, ref square);
						MultiplyBitwise(tau, square, modulus, curve, ref scratch, ref product);
						SquareSpread(solution, modulus, curve, ref scratch);
						XorInto(product, scratch, modulus, ref solution);
						XorInto(square, value, modulus, ref accumulator);
					}
					if (!IsZero(accumulator, modulus)) {
						return false;
					}
					SquareSpread(solution, modulus, curve, ref scratch);
					XorInto(scratch, solution, modulus, ref scratch);

					// A nonzero z² + z means z is neither 0 nor 1, and z is returned; otherwise
					// the loop draws another τ.
					if (!IsZero(scratch, modulus)) {
						BinaryPolynomial.Copy(ref result, solution);
						return true;
					}
				}
			}
			// Reached only when the odd-degree half trace fails the check.
			return false;
		}

		/// <summary>
		/// Addition on y² + xy = x³ + a·x² + b over the binary field: λ = (y1 + y2)/(x1 + x2), x3 =
		/// λ² + λ + x1 + x2 + a and y3 = λ(x1 + x3) + x3 + y1, with every addition an XOR.
		/// </summary>
		public static void BinaryAffineAdd(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial curveA, BinaryPolynomial modulus,
			int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
			BinaryPolynomial dx, dy, slope, scratch;

			if (x2.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x1);
				BinaryPolynomial.Copy(ref resultY, y1);
				return;
			}

			if (x1.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x2);
				BinaryPolynomial.Copy(ref resultY, y2);
				return;
			}

			dx = new BinaryPolynomial();
			dy = new BinaryPolynomial();
			slope = new BinaryPolynomial();
			scratch = new BinaryPolynomial();

			// Equal x with equal y is a doubling; equal x with a different y is, for points on the
			// curve, the negative (y2 = y1 + x1), so the sum is the point at infinity.
			if (CompareWords(x1, x2, modulus) == 0) {
				if (CompareWords(y1, y2, modulus) == 0) {
					BinaryAffineDouble(x1, y1, curveA, modulus, curve, ref resultX, ref resultY);
				} else {
					resultX.UsedWords = 0;
				}
			} else {
				XorInto(x1, x2, modulus, ref dx);
				XorInto(y1, y2, modulus, ref dy);
				DivideBinary(dy, dx, modulus, ref slope);
				SquareSpread(slope, modulus, curve, ref resultX);
				XorInto(resultX, slope, modulus, ref resultX);
				XorInto(resultX, dx, modulus, ref resultX);
				XorInto(resultX, curveA, modulus, ref resultX);
				XorInto(x1, resultX, modulus, ref dx);
				MultiplyBitwise(slope, dx, modulus, curve, ref scratch, ref resultY);
				XorInto(resultY, resultX, modulus, ref resultY);
				XorInto(resultY, y1, modulus, ref resultY);
			}
		}

		/// <summary>
		/// Doubling with λ = x + y/x, x' = λ² + λ + a and y' = x² + λ·x' + x'. x = 0 gives
		/// infinity, as the division by x cannot be done there.
		/// </summary>
		public static void BinaryAffineDouble(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA, BinaryPolynomial modulus,
			int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
			BinaryPolynomial slope, slopeSquared, scratch;

			if (pointX.UsedWords == 0 || IsZero(pointX, modulus)) {
				resultX.UsedWords = 0;
				return;
			}

			slope = new BinaryPolynomial();
			slopeSquared = new BinaryPolynomial();
			scratch = new BinaryPolynomial();

			DivideBinary(pointY, pointX, modulus, ref slope);
			XorInto(pointX, slope, modulus, ref slope);
			SquareSpread(slope, modulus, curve, ref slopeSquared);
			XorInto(slope, slopeSquared, modulus, ref resultX);
			XorInto(resultX, curveA, modulus, ref resultX);
			SquareSpread(pointX, modulus, curve, ref resultY);
			MultiplyBitwise(slope, resultX, modulus, curve, ref scratch, ref slopeSquared);
			XorInto(resultY, slopeSquared, modulus, ref resultY);
			XorInto(resultY, resultX, modulus, ref resultY);
		}

		/// <summary>
		/// Tests y² + x·y = x³ + a·x² + b; x² is computed once and then multiplied by a and by x.
		/// </summary>
		public static bool IsOnBinaryCurve(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA, BinaryPolynomial curveB,
			BinaryPolynomial modulus, int curve) {
			BinaryPolynomial rhs = new BinaryPolynomial();
			BinaryPolynomial scratch = new BinaryPolynomial();
			BinaryPolynomial product = new BinaryPolynomial();
			BinaryPolynomial term = new BinaryPolynomial();

			SquareSpread(pointX, modulus, curve, ref rhs);
			MultiplyBitwise(rhs, curveA, modulus, curve, ref scratch, ref product);
			MultiplyBitwise(rhs, pointX, modulus, curve, ref scratch, ref term);
			XorInto(product, term, modulus, ref rhs);
			XorInto(rhs, curveB, modulus, ref rhs);

			SquareSpread(pointY, modulus, curve, ref term);
			MultiplyBitwise(pointY, pointX, modulus, curve, ref scratch, ref product);
			XorInto(product, term, modulus, ref term);
			return CompareWords(rhs, term, modulus) == 0;
		}

		/// <summary>
		/// The compression bit is the constant term of y/x, found through InvertBinary; x = 0
		/// returns 0 without inverting.
		/// </summary>
		public static int GetCompressedYBit(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, int curve) {
			BinaryPolynomial inverse = new BinaryPolynomial();
			BinaryPolynomial scratch = new BinaryPolynomial();
			BinaryPolynomial product = new BinaryPolynomial();

			int parity;
			if (IsZero(pointX, modulus)) {
				parity = 0;
				return parity;
			}
			InvertBinary(pointX, modulus, ref inverse);
			MultiplyBitwise(pointY, inverse, modulus, curve, ref scratch, ref product);
			parity = (int)product.Words[0] & 1;
			return parity;
		}

		/// <summary>
		/// Recovers y from x and yBit. For x = 0 the curve gives y² = b, so y = b^(2^(m−1)), a
		/// square root because m squarings return b. Otherwise, with y = x·z the curve becomes z² +
		/// z = x + a + b/x², which TrySolveQuadratic solves; the two solutions z and z + 1 differ
		/// in bit 0, and the one whose bit 0 equals yBit is multiplied by x.
		/// </summary>
		public static bool TryDecompressBinaryPoint(int yBit, BinaryPolynomial pointX, BinaryPolynomial curveA,
			BinaryPolynomial curveB, BinaryPolynomial modulus, int curve, ref BinaryPolynomial result) {
			BinaryPolynomial beta = new BinaryPolynomial();
			BinaryPolynomial root, scratch;

			if (IsZero(pointX, modulus)) {
				BinaryPolynomial.SetPowerOfTwo(beta, BinaryPolynomial.BitLength(modulus) - 1);
				ExponentiateBits(curveB, beta, modulus, curve, ref result);
				return true;
			}
			root = new BinaryPolynomial();
			scratch = new BinaryPolynomial();

			InvertBinary(pointX, modulus, ref beta);
			SquareSpread(beta, modulus, curve, ref root);
			MultiplyBitwise(root, curveB, modulus, curve, ref scratch, ref beta);
			XorInto(beta, curveA, modulus, ref beta);
			XorInto(beta, pointX, modulus, ref beta);

			if (TrySolveQuadratic(beta, modulus, curve, ref root)) {
				if ((int)(root.Words[0] & 1) == yBit) {
					MultiplyBitwise(root, pointX, modulus, curve, ref scratch, ref result);
				} else {
					SetOne(ref beta, modulus);
					XorInto(root, beta, modulus, ref root);
					MultiplyBitwise(root, pointX, modulus, curve, ref scratch, ref result);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Doubling in the coordinates used by LopezDahabToAffine (x = X/Z, y = Y/Z²): Z' = X²·Z²,
		/// X' = X⁴ + b·Z⁴ and Y' = b·Z⁴·Z' + X'·(Y² + a·Z' + b·Z⁴). Only the point at infinity is
		/// special-cased.
		/// </summary>
		public static void LopezDahabDouble(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial pointZ, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus,
			int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {

			BinaryPolynomial t0, t1, t2, scratch;
			if (pointX.UsedWords == 0) {
				resultX.UsedWords = 0;
				return;
			}
			t0 = new BinaryPolynomial();
			t1 = new BinaryPolynomial();
			t2 = new BinaryPolynomial();
			scratch = new BinaryPolynomial();

			SquareSpread(pointZ, modulus, curve, ref t1);
			SquareSpread(pointX, modulus, curve, ref t2);
			MultiplyBitwise(t1, t2, modulus, curve, ref scratch, ref resultZ);
			SquareSpread(t2, modulus, curve, ref resultX);
			SquareSpread(t1, modulus, curve, ref t0);
			MultiplyBitwise(curveB, t0, modulus, curve, ref scratch, ref t2);
			XorInto(resultX, t2, modulus, ref resultX);
			SquareSpread(pointY, modulus, curve, ref t1);
			// a = 1 adds Z' directly and a = 0 drops the term, so neither case needs a
			// multiplication.
			if (IsOne(curveA, modulus)) {
				XorInto(t1, resultZ, modulus, ref t1);
			} else {
				if (!IsZero(curveA, modulus)) {
					MultiplyBitwise(curveA, resultZ, modulus, curve, ref scratch, ref t0);
					XorInto(t1, t0, modulus, ref t1);
				}
			}
			XorInto(t1, t2, modulus, ref t1);
			MultiplyBitwise(resultX, t1, modulus, curve, ref scratch, ref resultY);
			MultiplyBitwise(t2, resultZ, modulus, curve, ref scratch, ref t1);
			XorInto(resultY, t1, modulus, ref resultY);
		}

		/// <summary>
		/// Mixed addition of affine (x2, y2) to (X1, Y1, Z1). A = y2·Z1² + Y1 and B = x2·Z1 + X1
		/// are held in resultY and resultX, C = Z1·B, and then Z3 = C², X3 = A² + B²·(C + a·Z1²) +
		/// A·C and Y3 = (A·C + Z3)·(X3 + x2·Z3) + (x2 + y2)·Z3².
		/// </summary>
		public static void LopezDahabAddAffine(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial curveA, BinaryPolynomial curveB,
			BinaryPolynomial modulus, int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
			BinaryPolynomial t0, t1, t2, t3, scratch;

			if (x2.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x1);
				BinaryPolynomial.Copy(ref resultY, y1);
				BinaryPolynomial.Copy(ref resultZ, z1);
				return;
			}

			if (x1.UsedWords == 0) {
				BinaryPolynomial.Copy(ref resultX, x2);
				BinaryPolynomial.Copy(ref resultY, y2);
				SetOne(ref resultZ, modulus);
				return;
			}

			t0 = new BinaryPolynomial();
			t1 = new BinaryPolynomial();
			t2 = new BinaryPolynomial();
			t3 = new BinaryPolynomial();
			scratch = new BinaryPolynomial();

			MultiplyBitwise(x2, z1, modulus, curve, ref scratch, ref t0);
			SquareSpread(z1, modulus, curve, ref t1);
			XorInto(t0, x1, modulus, ref resultX);
			MultiplyBitwise(z1, resultX, modulus, curve, ref scratch, ref t0);
			MultiplyBitwise(t1, y2, modulus, curve, ref scratch, ref t2);
			XorInto(y1, t2, modulus, ref resultY);
			// B = 0 means equal affine x: if A = 0 too, (x2, y2, 1) is doubled; otherwise the
			// points are negatives and the result is the point at infinity.
			if (IsZero(resultX, modulus)) {
				if (IsZero(resultY, modulus)) {
					SetOne(ref t0, modulus);
					LopezDahabDouble(x2, y2, t0, curveA, curveB, modulus, curve, ref resultX, ref resultY, ref resultZ);
				} else {
					resultX.UsedWords = 0;
				}
				return;
			}

			// From here t0 = C, t1 = Z1² and t2 = A·C; resultX and resultY are overwritten only
			// after their B and A values have been read for the last time.
			SquareSpread(t0, modulus, curve, ref resultZ);
			MultiplyBitwise(t0, resultY, modulus, curve, ref scratch, ref t2);
			if (IsOne(curveA, modulus)) {
				XorInto(t0, t1, modulus, ref t0);
			} else {
				if (!IsZero(curveA, modulus)) {
					MultiplyBitwise(t1, curveA, modulus, curve, ref scratch, ref t3);
					XorInto(t0, t3, modulus, ref t0);
				}
			}
			SquareSpread(resultX, modulus, curve, ref t1);
			MultiplyBitwise(t0, t1, modulus, curve, ref scratch, ref resultX);
			SquareSpread(resultY, modulus, curve, ref t1);
			XorInto(resultX, t1, modulus, ref resultX);
			XorInto(resultX, t2, modulus, ref resultX);
			MultiplyBitwise(x2, resultZ, modulus, curve, ref scratch, ref t1);
			XorInto(t1, resultX, modulus, ref t1);
			SquareSpread(resultZ, modulus, curve, ref t0);
			XorInto(t2, resultZ, modulus, ref t2);
			MultiplyBitwise(t1, t2, modulus, curve, ref scratch, ref resultY);
			XorInto(x2, y2, modulus, ref t1);
			MultiplyBitwise(t0, t1, modulus, curve, ref scratch, ref t2);
			XorInto(resultY, t2, modulus, ref resultY);
		}

		/// <summary>
		/// x = X/Z and y = Y/Z² from a single inversion; Z must be nonzero.
		/// </summary>
		public static void LopezDahabToAffine(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial pointZ, BinaryPolynomial modulus, int curve, ref BinaryPolynomial resultX,
			ref BinaryPolynomial resultY) {
			BinaryPolynomial zInverse = new BinaryPolynomial();
			BinaryPolynomial zInverseSquared = new BinaryPolynomial();
			BinaryPolynomial scratch = new BinaryPolynomial();

			InvertBinary(pointZ, modulus, ref zInverse);
			SquareSpread(zInverse, modulus, curve, ref zInverseSquared);
			MultiplyBitwise(pointX, zInverse, modulus, curve, ref scratch, ref resultX);
			MultiplyBitwise(pointY, zInverseSquared, modulus, curve, ref scratch, ref resultY);
		}

		/// <summary>
		/// Same double-and-add order as ScalarMultiply, using LopezDahabAddAffine and
		/// LopezDahabDouble. The accumulator starts at infinity, and infinity or a zero Z at the
		/// end gives resultX.UsedWords = 0 with resultY zero.
		/// </summary>
		public static void BinaryScalarMultiply(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus,
			BinaryPolynomial scalar, int curve, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {

			BinaryPolynomial accX = new BinaryPolynomial();
			BinaryPolynomial accY = new BinaryPolynomial();
			BinaryPolynomial accZ = new BinaryPolynomial();
			BinaryPolynomial sumX = new BinaryPolynomial();
			BinaryPolynomial sumY = new BinaryPolynomial();
			BinaryPolynomial sumZ = new BinaryPolynomial();

			accX.UsedWords = 0;
			int bit = BinaryPolynomial.BitLength(scalar) - 1;
			while (bit > 0) {
				if (BinaryPolynomial.TestBit(scalar, bit)) {
					LopezDahabAddAffine(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, curve, ref sumX, ref sumY, ref sumZ);

				} else {
					BinaryPolynomial.Copy(ref sumX, accX);
					BinaryPolynomial.Copy(ref sumY, accY);
					BinaryPolynomial.Copy(ref sumZ, accZ);
				}
				LopezDahabDouble(sumX, sumY, sumZ, curveA, curveB, modulus, curve, ref accX, ref accY, ref accZ);
				bit--;
			}

			if (BinaryPolynomial.TestBit(scalar, 0)) {

				LopezDahabAddAffine(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, curve, ref sumX, ref sumY, ref sumZ);
				BinaryPolynomial.Copy(ref accX, sumX);
				BinaryPolynomial.Copy(ref accY, sumY);
				BinaryPolynomial.Copy(ref accZ, sumZ);
			}

			if (accX.UsedWords != 0 && !IsZero(accZ, modulus)) {
				LopezDahabToAffine(accX, accY, accZ, modulus, curve, ref resultX, ref resultY);

			} else {

				resultX.UsedWords = 0;
				SetZero(ref resultY, modulus);
			}
		}

		/**
		 * Big-endian byte representation of all words.
		 */
		public static byte[] ToBytes(BinaryPolynomial value) {
			// Four bytes per used word, most significant word and byte first: words {1, 2} (word 0
			// = 1) give 00 00 00 02 00 00 00 01. An element with UsedWords 0 gives an empty array.
			byte[] bytes = new byte[value.UsedWords << 2];
			int offset = 0;
			int i = value.UsedWords - 1;
			while (i >= 0) {
				bytes[offset] = (byte)((value.Words[i] >> 24) & 0xff);
				bytes[offset + 1] = (byte)((value.Words[i] >> 16) & 0xff);
				bytes[offset + 2] = (byte)((value.Words[i] >> 8) & 0xff);
				bytes[offset + 3] = (byte)(value.Words[i] & 0xff);
				offset += 4;
				i--;
			}
			return bytes;
		}

		/// <summary>
		/// Big-endian representation left-padded with zeros to the given length.
		/// </summary>
		public static byte[] ToFixedBytes(BinaryPolynomial value, int length) {
			byte[] result;
			// Strips leading zero bytes from ToBytes, throws CryptographicException when the
			// remaining bytes are more than length, and right-aligns them in a zeroed array. With
			// 00 00 00 02 00 00 00 01 and length 6, start is 3, five bytes remain, and the result
			// is 00 02 00 00 00 01.
			byte[] bytes = ToBytes(value);
			int total = bytes.Length;
			int significant;
			int start = 0;
			while (start < total && bytes[start] == 0) {
				start++;
			}
			if (start <= total) {
				significant = total - start;
				if (length < significant) {
					throw new CryptographicException("Size too small");
				}
				result = new byte[length];
				Array.Copy(bytes, start, result, length - significant, significant);
			} else {
				result = new byte[0];
			}
			return result;
		}

		/// <summary>
		/// Builds x^degree + x^k1 + x^k2 + x^k3 + 1, leaving out any k that is zero or negative, so
		/// k2 = k3 = 0 gives a trinomial. (degree + 32) &gt;&gt; 5 words are enough to hold bit
		/// degree: degree 163 gives 195 &gt;&gt; 5 = 6 words, bits 0–191.
		/// </summary>
		public static void InitPolynomial(BinaryPolynomial target, int degree, int k1, int k2, int k3) {
			target.UsedWords = (degree + 32) >> 5;
			int i = 0;
			while (i < target.UsedWords) {
				target.Words[i] = 0;
				i++;
			}

			BinaryPolynomial.SetBit(target, degree, true);
			BinaryPolynomial.SetBit(target, 0, true);
			if (k1 > 0) {
				BinaryPolynomial.SetBit(target, k1, true);
			}
			if (k2 > 0) {
				BinaryPolynomial.SetBit(target, k2, true);
			}
			if (k3 > 0) {
				BinaryPolynomial.SetBit(target, k3, true);
			}
		}

		/// <summary>
		/// Reverse of InitPolynomial: reports the degree and up to three set bits strictly between
		/// bit 0 and the top bit, in ascending order, through element 0 of each array; a term not
		/// found stays 0. x^163 + x^7 + x^6 + x^3 + 1 gives 163, 3, 6 and 7; x^233 + x^74 + 1 gives
		/// 233, 74, 0 and 0.
		/// </summary>
		public static void FindReductionTerms(BinaryPolynomial polynomial, int[] degree,
			int[] k1, int[] k2, int[] k3) {

			int first = 0;
			int second = 0;
			int third = 0;
			int top = BinaryPolynomial.BitLength(polynomial) - 1;
			int bit;

			int next = 0;
			bit = 1;
			while (bit < top) {
				if (BinaryPolynomial.TestBit(polynomial, bit)) {
					first = bit;
					// Find next
					next = bit + 1;
					break;
				}
				bit++;
			}

			bit = next;
			while (bit < top) {
				if (BinaryPolynomial.TestBit(polynomial, bit)) {
					second = bit;

					next = bit + 1;
					break;
				}
				bit++;
			}

			bit = next;
			while (bit < top) {
				if (BinaryPolynomial.TestBit(polynomial, bit)) {
					third = bit;
					break;
				}
				bit++;
			}

			degree[0] = top;
			k1[0] = first;
			k2[0] = second;
			k3[0] = third;
		}

		/// <summary>
		/// 256 entries indexed by one byte, each fitting in 16 bits; SquareSpread places two
		/// lookups per output word, one in each half.
		/// </summary>
		private static uint[] SpreadTable = new uint[] {
			0, 1, 4, 5, 16, 17, 20, 21, 64, 65, 68, 69, 80, 81, 84, 85,
			256, 257, 260, 261, 272, 273, 276, 277, 320, 321, 324, 325, 336, 337, 340, 341,
			1024, 1025, 1028, 1029, 1040, 1041, 1044, 1045, 1088, 1089, 1092, 1093, 1104, 1105, 1108, 1109,
			1280, 1281, 1284, 1285, 1296, 1297, 1300, 1301, 1344, 1345, 1348, 1349, 1360, 1361, 1364, 1365,
			4096, 4097, 4100, 4101, 4112, 4113, 4116, 4117, 4160, 4161, 4164, 4165, 4176, 4177, 4180, 4181,
			4352, 4353, 4356, 4357, 4368, 4369, 4372, 4373, 4416, 4417, 4420, 4421, 4432, 4433, 4436, 4437,
			5120, 5121, 5124, 5125, 5136, 5137, 5140, 5141, 5184, 5185, 5188, 5189, 5200, 5201, 5204, 5205,
			5376, 5377, 5380, 5381, 5392, 5393, 5396, 5397, 5440, 5441, 5444, 5445, 5456, 5457, 5460, 5461,
			16384, 16385, 16388, 16389, 16400, 16401, 16404, 16405, 16448, 16449, 16452, 16453, 16464, 16465, 16468, 16469,
			16640, 16641, 16644, 16645, 16656, 16657, 16660, 16661, 16704, 16705, 16708, 16709, 16720, 16721, 16724, 16725,
			17408, 17409, 17412, 17413, 17424, 17425, 17428, 17429, 17472, 17473, 17476, 17477, 17488, 17489, 17492, 17493,
			17664, 17665, 17668, 17669, 17680, 17681, 17684, 17685, 17728, 17729, 17732, 17733, 17744, 17745, 17748, 17749,
			20480, 20481, 20484, 20485, 20496, 20497, 20500, 20501, 20544, 20545, 20548, 20549, 20560, 20561, 20564, 20565,
			20736, 20737, 20740, 20741, 20752, 20753, 20756, 20757, 20800, 20801, 20804, 20805, 20816, 20817, 20820, 20821,
			21504, 21505, 21508, 21509, 21520, 21521, 21524, 21525, 21568, 21569, 21572, 21573, 21584, 21585, 21588, 21589,
			21760, 21761, 21764, 21765, 21776, 21777, 21780, 21781, 21824, 21825, 21828, 21829, 21840, 21841, 21844, 21845
		};
	}
}
