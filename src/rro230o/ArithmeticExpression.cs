// ArithmeticExpression: a parsed EXPR expression (numbers, 'text', NULL, + - * / % & ||, unary minus, parentheses); ExpressionSyntaxException: its syntax error with position.
using System;
using System.Globalization;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// A node is either a leaf holding value, or an operator node with two children.
	/// </summary>
	class ArithmeticExpression {
		private readonly SqlValue value;
		private readonly SqlOperationType op;
		private readonly ArithmeticExpression left, right;

		private ArithmeticExpression(SqlValue value) { this.value = value; }
		private ArithmeticExpression(SqlOperationType op, ArithmeticExpression left, ArithmeticExpression right) { this.op = op; this.left = left; this.right = right; }

		/// <summary>
		/// Parsing starts at Concat, the lowest precedence level. Any non-space text left over is
		/// an error at its 1-based position: "1 2" fails at position 3.
		/// </summary>
		public static ArithmeticExpression Parse(string expression) {
			Parser parser = new Parser(expression);
			ArithmeticExpression result = parser.Concat();
			parser.Skip();
			if (parser.pos < parser.text.Length) throw new ExpressionSyntaxException("Unexpected '" + parser.text[parser.pos] + "'.", parser.pos + 1);
			return result;
		}

		// Evaluates the expression; the result is null, a string, a long or a double.
		public object Evaluate(object context) {
			SqlValue result = EvaluateValue();
			// A NULL result becomes null. Otherwise the value's original form is returned.
			return result.GetValueType() == SqlValueType.NULL ? null : result.GetOriginalValue();
		}

		/// <summary>
		/// A leaf returns its value. An operator node evaluates its left child, then its right,
		/// then applies the operation.
		/// </summary>
		private SqlValue EvaluateValue() { return value ?? SqlOperationExpression.Evaluate(op, left.EvaluateValue(), right.EvaluateValue()); }

		private class Parser {
			internal readonly string text;
			internal int pos;
			internal Parser(string text) { this.text = text; }

			internal void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

			/// <summary>
			/// Skips whitespace, then matches the token ordinally.
			/// </summary>
			private bool Take(string token) {
				Skip();
				if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0) return false;
				// A single '|' is refused when another '|' follows. This lets Add stop at "||" and
				// leave it to Concat, rather than reading it as two bitwise ORs.
				if (token == "|" && pos + 1 < text.Length && text[pos + 1] == '|') return false;
				pos += token.Length;
				return true;
			}

			/// <summary>
			/// Precedence rises from Concat, to + - &amp; |, to * / %, to unary signs, to
			/// primaries. Each loop builds left-associatively, so "1-2-3" is (1-2)-3.
			/// </summary>
			internal ArithmeticExpression Concat() {
				ArithmeticExpression e = Add();
				while (Take("||")) e = new ArithmeticExpression(SqlOperationType.CONCAT, e, Add());
				return e;
			}

			private ArithmeticExpression Add() {
				ArithmeticExpression e = Mul();
				while (true) {
					if (Take("+")) e = new ArithmeticExpression(SqlOperationType.PLUS, e, Mul());
					else if (Take("-")) e = new ArithmeticExpression(SqlOperationType.MINUS, e, Mul());
					else if (Take("&")) e = new ArithmeticExpression(SqlOperationType.BitwiseAND, e, Mul());
					else if (Take("|")) e = new ArithmeticExpression(SqlOperationType.BitwiseOR, e, Mul());
					else return e;
				}
			}

			private ArithmeticExpression Mul() {
				ArithmeticExpression e = Unary();
				while (true) {
					if (Take("*")) e = new ArithmeticExpression(SqlOperationType.MULTIPLY, e, Unary());
					else if (Take("/")) e = new ArithmeticExpression(SqlOperationType.DIVIDE, e, Unary());
					else if (Take("%")) e = new ArithmeticExpression(SqlOperationType.MODULUS, e, Unary());
					else return e;
				}
			}

			private ArithmeticExpression Unary() {
				// Unary minus becomes 0 minus the operand. It binds tighter than multiplication,
				// so "-2*3" is (0-2)*3, and "--5" is 0-(0-5).
				if (Take("-")) return new ArithmeticExpression(SqlOperationType.MINUS, new ArithmeticExpression(new SqlValue(SqlValueType.NUMBER, "0")), Unary());
				// A unary plus adds no node.
				if (Take("+")) return Unary();
				return Primary();
			}

			private ArithmeticExpression Primary() {
				Skip();
				if (pos >= text.Length) throw new ExpressionSyntaxException("Unexpected end of expression.", pos + 1);
				int start = pos;
				char c = text[pos];
				if (Take("(")) {
					ArithmeticExpression e = Concat();
					// A '(' must be closed by ')', or the error points at the current position.
					if (!Take(")")) throw new ExpressionSyntaxException("')' expected.", pos + 1);
					return e;
				}
				if (c == '\'') {
					var sb = new System.Text.StringBuilder();
					for (pos++; ; pos++) {
						if (pos >= text.Length) throw new ExpressionSyntaxException("Unterminated string.", start + 1);
						if (text[pos] == '\'') {
							// A doubled quote stands for one quote, so 'it''s' reads as it's. An
							// unterminated string reports the position of its opening quote.
							if (pos + 1 < text.Length && text[pos + 1] == '\'') pos++;
							else { pos++; break; }
						}
						sb.Append(text[pos]);
					}
					return new ArithmeticExpression(new SqlValue(SqlValueType.STRING, sb.ToString()));
				}
				// Digits and dots are scanned in any mix, with an optional exponent.
				// double.TryParse then rejects forms such as "1.2.3", while the accepted text is
				// kept as written.
				if (char.IsDigit(c) || c == '.') {
					while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
					if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E')) {
						pos++;
						if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
						while (pos < text.Length && char.IsDigit(text[pos])) pos++;
					}
					string number = text.Substring(start, pos - start);
					double d;
					if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new ExpressionSyntaxException("Invalid number '" + number + "'.", start + 1);
					return new ArithmeticExpression(new SqlValue(SqlValueType.NUMBER, number));
				}
				// NULL matches in any letter case.
				if (pos + 4 <= text.Length && string.Compare(text, pos, "NULL", 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
					pos += 4;
					return new ArithmeticExpression(new SqlValue(SqlValueType.NULL, null));
				}
				// Any other character starts no primary and is reported at its position.
				throw new ExpressionSyntaxException("Unexpected '" + c + "'.", start + 1);
			}
		}
	}

	class ExpressionSyntaxException : Exception {
		private readonly int position;
		/// <summary>
		/// The stored position is 1-based, as every throw above adds 1.
		/// </summary>
		public ExpressionSyntaxException(string message, int position) : base(message) { this.position = position; }
		// The 1-based position of the error in the expression text.
		public int GetPosition() { return position; }
	}
}
