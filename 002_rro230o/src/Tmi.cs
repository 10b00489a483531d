// HEX: hexadecimal digits of a number, or of the UTF-8 bytes of a text (or of a binary value).
namespace rro230o {
	using System;
	using System.Text;
	using EvdeFen.Sql;

	class Tmi : Xm {
		public Tmi() : base("HEX", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			object value = args[0];
			if (value is byte[]) {
				return M.GetValueAsString(value, "");
			}
			if (value is string) {
				return BitConverter.ToString(Encoding.UTF8.GetBytes((string)value)).Replace("-", "");
			}
			return ((long)Math.Round(M.GetValueAsDouble(value, 0))).ToString("X");
		}
	}
}
