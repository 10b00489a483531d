// VQ: a parsed EXPR expression (numbers, 'text', NULL, + - * / % & ||, unary minus, parentheses); UK: its syntax error with position.
using System;
using System.Globalization;
using EvdeFen.Sql;

namespace rro230o {
	class VQ {
		private readonly SqlValue value;
		private readonly SqlOperationType op;
		private readonly VQ left, right;

		private VQ(SqlValue value) { this.value = value; }
		private VQ(SqlOperationType op, VQ left, VQ right) { this.op = op; this.left = left; this.right = right; }

		public static VQ T(string expression) {
			Parser p = new Parser(expression);
			VQ result = p.Concat();
			p.Skip();
			if (p.pos < p.text.Length) throw new UK("Unexpected '" + p.text[p.pos] + "'.", p.pos + 1);
			return result;
		}

		// Evaluates the expression; the result is null, a string, a long or a double.
		public object B(object context) {
			SqlValue result = V();
			return result.GetValueType() == SqlValueType.NULL ? null : result.GetOriginalValue();
		}

		private SqlValue V() { return value ?? SqlOperationExpression.Evaluate(op, left.V(), right.V()); }

		private class Parser {
			internal readonly string text;
			internal int pos;
			internal Parser(string text) { this.text = text; }

			internal void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

			private bool Take(string token) {
				Skip();
				if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0) return false;
				if (token == "|" && pos + 1 < text.Length && text[pos + 1] == '|') return false;
				pos += token.Length;
				return true;
			}

			internal VQ Concat() {
				VQ e = Add();
				while (Take("||")) e = new VQ(SqlOperationType.CONCAT, e, Add());
				return e;
			}

			private VQ Add() {
				VQ e = Mul();
				while (true) {
					if (Take("+")) e = new VQ(SqlOperationType.PLUS, e, Mul());
					else if (Take("-")) e = new VQ(SqlOperationType.MINUS, e, Mul());
					else if (Take("&")) e = new VQ(SqlOperationType.BitwiseAND, e, Mul());
					else if (Take("|")) e = new VQ(SqlOperationType.BitwiseOR, e, Mul());
					else return e;
				}
			}

			private VQ Mul() {
				VQ e = Unary();
				while (true) {
					if (Take("*")) e = new VQ(SqlOperationType.MULTIPLY, e, Unary());
					else if (Take("/")) e = new VQ(SqlOperationType.DIVIDE, e, Unary());
					else if (Take("%")) e = new VQ(SqlOperationType.MODULUS, e, Unary());
					else return e;
				}
			}

			private VQ Unary() {
				if (Take("-")) return new VQ(SqlOperationType.MINUS, new VQ(new SqlValue(SqlValueType.NUMBER, "0")), Unary());
				if (Take("+")) return Unary();
				return Primary();
			}

			private VQ Primary() {
				Skip();
				if (pos >= text.Length) throw new UK("Unexpected end of expression.", pos + 1);
				int start = pos;
				char c = text[pos];
				if (Take("(")) {
					VQ e = Concat();
					if (!Take(")")) throw new UK("')' expected.", pos + 1);
					return e;
				}
				if (c == '\'') {
					var sb = new System.Text.StringBuilder();
					for (pos++; ; pos++) {
						if (pos >= text.Length) throw new UK("Unterminated string.", start + 1);
						if (text[pos] == '\'') {
							if (pos + 1 < text.Length && text[pos + 1] == '\'') pos++;
							else { pos++; break; }
						}
						sb.Append(text[pos]);
					}
					return new VQ(new SqlValue(SqlValueType.STRING, sb.ToString()));
				}
				if (char.IsDigit(c) || c == '.') {
					while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
					if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E')) {
						pos++;
						if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
						while (pos < text.Length && char.IsDigit(text[pos])) pos++;
					}
					string number = text.Substring(start, pos - start);
					double d;
					if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new UK("Invalid number '" + number + "'.", start + 1);
					return new VQ(new SqlValue(SqlValueType.NUMBER, number));
				}
				if (pos + 4 <= text.Length && string.Compare(text, pos, "NULL", 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
					pos += 4;
					return new VQ(new SqlValue(SqlValueType.NULL, null));
				}
				throw new UK("Unexpected '" + c + "'.", start + 1);
			}
		}
	}

	class UK : Exception {
		private readonly int position;
		public UK(string message, int position) : base(message) { this.position = position; }
		// The 1-based position of the error in the expression text.
		public int o() { return position; }
	}
}
