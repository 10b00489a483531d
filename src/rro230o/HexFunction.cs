// HEX: hexadecimal digits of a number, or of the UTF-8 bytes of a text (or of a binary value).
namespace rro230o {
	using System;
	using System.Text;
	using EvdeFen.Sql;

	class HexFunction : ScalarFunction {
		public HexFunction() : base("HEX", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			object value = args[0];
			if (value is byte[]) {
				return ValueConverter.GetValueAsString(value, "");
			}
			if (value is string) {
				return BitConverter.ToString(Encoding.UTF8.GetBytes((string)value)).Replace("-", "");
			}
			return ((long)Math.Round(ValueConverter.GetValueAsDouble(value, 0))).ToString("X");
		}
	}
}
