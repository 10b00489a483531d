// SqlOperationExpression: binary/unary arithmetic, concatenation and bitwise operations, and their evaluation.
using System;
using System.Globalization;

namespace EvdeFen.Sql {
	public enum SqlOperationType { CONCAT, PLUS, MINUS, MULTIPLY, DIVIDE, MODULUS, BitwiseAND, BitwiseOR, BitwiseXOR }

	/// <summary>
	/// As a SqlColumn it can stand in a select list and take an alias. Its base table and name are
	/// always null.
	/// </summary>
	public class SqlOperationExpression : SqlColumn {
		private readonly SqlOperationType op;
		private readonly SqlExpression left, right;

		// A null left operand makes a unary operation (-x).
		public SqlOperationExpression(SqlOperationType op, SqlExpression left, SqlExpression right) : base(null, null, null, null) {
			this.op = op;
			this.left = left;
			this.right = right;
		}

		public SqlOperationType GetOperator() { return op; }
		public SqlExpression GetLeft() { return left; }
		public SqlExpression GetRight() { return right; }
		public bool IsUnary() { return left == null; }

		// NULL-propagating; a C# null left operand means unary. '+' with a string operand concatenates.
		public static SqlValue Evaluate(SqlOperationType op, SqlValue left, SqlValue right) {
			// Any NULL operand yields NULL before the operator is checked, so NULL * 'x' is NULL
			// rather than an error. A C# null right operand also yields NULL.
			if ((left != null && left.IsNull()) || right == null || right.IsNull()) return new SqlValue(SqlValueType.NULL, null);
			if (left == null) {
				// Unary plus returns the operand unchanged, even a string.
				if (op == SqlOperationType.PLUS) return right;
				if (op != SqlOperationType.MINUS) throw new InvalidOperationException("Invalid unary operator " + op + ".");
				object v = Numeric(right);
				// Negation keeps the numeric kind: -(5) stays a long and -(2.5) stays a double.
				return v is long ? SqlUtilities.NumberValue(-(long)v) : SqlUtilities.NumberValue(-(double)v);
			}
			SqlValueType lt = left.GetValueType(), rt = right.GetValueType();
			// CONCAT always joins text. PLUS joins text when either side is a STRING, so '1' + 2
			// gives '12' rather than 3.
			if (op == SqlOperationType.CONCAT || (op == SqlOperationType.PLUS && (lt == SqlValueType.STRING || rt == SqlValueType.STRING)))
				return new SqlValue(SqlValueType.STRING, left.GetValueAsString("") + right.GetValueAsString(""));
			// Date arithmetic applies only when the left operand is a DATETIME, and its original
			// value must be a DateTime. Date minus date gives the gap in days, so two dates 36
			// hours apart give 1.5. Date plus a number adds days and reformats the result as
			// DATETIME text.
			if (lt == SqlValueType.DATETIME && (op == SqlOperationType.PLUS || op == SqlOperationType.MINUS)) {
				DateTime d = (DateTime)left.GetOriginalValue();
				if (rt == SqlValueType.DATETIME && op == SqlOperationType.MINUS)
					return SqlUtilities.NumberValue((d - (DateTime)right.GetOriginalValue()).TotalDays);
				double days = Convert.ToDouble(Numeric(right));
				return new SqlValue(SqlValueType.DATETIME, SqlUtilities.FormatDate(d.AddDays(op == SqlOperationType.PLUS ? days : -days)));
			}
			object a = Numeric(left), b = Numeric(right);
			// Two longs stay integral. + - * are overflow-checked, and an overflow falls through
			// to the double path instead of failing. DIVIDE stays integral only when the division
			// is exact: 6/3 gives 2, while 7/2 breaks out and gives 3.5.
			if (a is long && b is long) {
				long x = (long)a, y = (long)b;
				// A zero divisor is rejected before the switch, because x % 0 would otherwise
				// throw inside the try.
				if ((op == SqlOperationType.DIVIDE || op == SqlOperationType.MODULUS) && y == 0) throw new DivideByZeroException();
				try {
					switch (op) {
						case SqlOperationType.PLUS: return SqlUtilities.NumberValue(checked(x + y));
						case SqlOperationType.MINUS: return SqlUtilities.NumberValue(checked(x - y));
						case SqlOperationType.MULTIPLY: return SqlUtilities.NumberValue(checked(x * y));
						case SqlOperationType.MODULUS: return SqlUtilities.NumberValue(x % y);
						case SqlOperationType.BitwiseAND: return SqlUtilities.NumberValue(x & y);
						case SqlOperationType.BitwiseOR: return SqlUtilities.NumberValue(x | y);
						case SqlOperationType.BitwiseXOR: return SqlUtilities.NumberValue(x ^ y);
						case SqlOperationType.DIVIDE: if (x % y == 0) return SqlUtilities.NumberValue(x / y); break;
					}
				} catch (OverflowException) {
				}
			}
			// This path handles mixed or double operands. Bitwise operators reach the default case
			// and throw, so 1.5 & 1 fails.
			double dx = Convert.ToDouble(a), dy = Convert.ToDouble(b);
			switch (op) {
				case SqlOperationType.PLUS: return SqlUtilities.NumberValue(dx + dy);
				case SqlOperationType.MINUS: return SqlUtilities.NumberValue(dx - dy);
				case SqlOperationType.MULTIPLY: return SqlUtilities.NumberValue(dx * dy);
				case SqlOperationType.DIVIDE:
					if (dy == 0) throw new DivideByZeroException();
					return SqlUtilities.NumberValue(dx / dy);
				case SqlOperationType.MODULUS:
					if (dy == 0) throw new DivideByZeroException();
					return SqlUtilities.NumberValue(dx % dy);
				default: throw new InvalidOperationException("Operator " + op + " needs integer operands.");
			}
		}

		// long or double for a NUMBER, BOOLEAN (1/0) or numeric STRING operand.
		private static object Numeric(SqlValue v) {
			// A NUMBER's original value is returned without conversion. A STRING is tried as a
			// long before a double, so '42' gives 42L and '4.2' gives 4.2. DATETIME and other
			// types throw FormatException, as does text that parses as neither.
			switch (v.GetValueType()) {
				case SqlValueType.NUMBER: return v.GetOriginalValue();
				// A BOOLEAN becomes 1L for true and 0L for false.
				case SqlValueType.BOOLEAN: return SqlValue.ParseBool(v.GetValueAsString("")) ? 1L : 0L;
				case SqlValueType.STRING:
					string s = v.GetValueAsString("").Trim();
					long l;
					double d;
					if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
					if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
					break;
			}
			throw new FormatException("'" + v.GetValueAsString("") + "' is not a number.");
		}
	}
}
