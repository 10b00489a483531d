/*
 * Evaluates EXPR in two forms. With three arguments they are an operator plus left and right
 * operands, run through SqlOperationExpression. With one argument it is an expression string,
 * parsed and evaluated by ArithmeticExpression. Prepare reports the result's data type ahead of
 * evaluation from the operator and the operands' bindings, and the constructor flag is what
 * IsServerSideFunction returns.
 */
using System;

namespace rro230o {
	using EvdeFen.Sql;

	/// <summary>
	/// returns a mathematical expression in the form expression operator expression. 
	/// </summary>
	class ExprFunction : ScalarFunction {
		private bool isServerSide;
		public ExprFunction() : this(false) { }
		public ExprFunction(bool serverSide) : base("EXPR", -99, 1, 3) {
			isServerSide = serverSide;
		}

		public override bool IsServerSideFunction() {
			return isServerSide;
		}
		/// <summary>
		/// Only these seven exact spellings are accepted. Anything else, including an operator with
		/// surrounding spaces, raises the syntax error that Prepare rewraps as an
		/// OperationException.
		/// </summary>
		public static SqlOperationType ParseOperator(string op) {
			if (op.Equals("||")) {
				return SqlOperationType.CONCAT;
			} else if (op.Equals("+")) {
				return SqlOperationType.PLUS;
			} else if (op.Equals("-")) {
				return SqlOperationType.MINUS;
			} else if (op.Equals("*")) {
				return SqlOperationType.MULTIPLY;
			} else if (op.Equals("/")) {
				return SqlOperationType.DIVIDE;
			} else if (op.Equals("%")) {
				return SqlOperationType.MODULUS;
			} else if (op.Equals("&")) {
				return SqlOperationType.BitwiseAND;
			} else {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid expression syntax {0}.", new
					object[] { op }), new object[0]);
			}
		}

		public override bool IsExpressionFunction() {
			return true;
		}

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (args.Length == 3) {
				string operatorText = args[0] != null ? args[0].ToString() : "";
				SqlOperationType operationType = ExprFunction.ParseOperator(operatorText);
				SqlValue left;
				// Null operands become SQL NULL values so the operation decides the result, and a
				// NULL result is handed back as null.
				if (IsNull(args[1])) {
					left = new SqlValue(SqlValueType.NULL, (string)null);
				} else {
					left = SqlUtilities.GetSqlValueFromObject(args[1]);
				}
				SqlValue right;
				if (IsNull(args[2])) {
					right = new SqlValue(SqlValueType.NULL, (string)null);
				} else {
					right = SqlUtilities.GetSqlValueFromObject(args[2]);
				}
				SqlValue result = SqlOperationExpression.Evaluate(operationType, left, right);
				return result.GetValueType() == SqlValueType.NULL ? null : result.GetOriginalValue();
			} else if (args[0] is string) {
				string expression = (string)args[0];
				if (EngineUtil.IsEmpty(expression)) {
					return expression;
				}
				try {
					return ArithmeticExpression.Parse(expression).Evaluate(null);
				} catch (ExpressionSyntaxException ex) {
					string marker = "";
					// The marker repeats the expression on its own line with a caret under the
					// failing character. For example, position 5 gives four spaces and then the
					// caret. A position of 0 or less adds no marker.
					if (ex.GetPosition() > 0) {
						marker = marker + EngineUtil.NewLine + expression + EngineUtil.NewLine;
						int pad = 0;
						while (pad < ex.GetPosition() - 1) {
							marker += " ";
							pad++;
						}
						marker += "^";
					}
					throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid expression syntax {0}.", new
						object[] { marker }), new object[0]);
				}
			} else {
				// A non-string single argument, such as a number, is returned unchanged.
				return args[0];
			}
		}
		public override IFunctionArg Prepare(IFunctionArg[] args) {
			// Type codes match DataTypes: 16 is string and 8 is double. The value -99 stays for
			// three arguments without a literal operator, or for one argument without a dynamic
			// binding.
			int dataType = -99;
			if (args.Length == 3 && args[0].GetStaticBinding() != null) {
				SqlOperationType operationType;
				try {
					operationType = ParseOperator(args[0].GetStaticBinding().GetValueAsString((string)null));
				} catch (Exception ex) {
					throw new OperationException("", EngineUtil.ErrorMessage(ex));
				}
				if (operationType == SqlOperationType.CONCAT) {
					dataType = 16;
				} else if (operationType == SqlOperationType.PLUS) {
					// Plus reports a string as soon as either operand is bound as code 16,
					// statically or dynamically. Otherwise it reports 8.
					if ((args[1].GetStaticBinding() == null || args[1].GetStaticBinding().GetDataType() != 16) && (args[2].GetStaticBinding() == null ||
						 args[2].GetStaticBinding().GetDataType() != 16) && (args[1].GetDynamicBinding() == null || args[1].GetDynamicBinding()
							.GetDataType() != 16) && (args[2].GetDynamicBinding() == null || args[2].GetDynamicBinding().GetDataType() != 16)) {
						dataType = 8;
					} else {
						dataType = 16;
					}
				} else {
					dataType = 8;
				}
			} else if (args.Length == 1 && args[0].GetDynamicBinding() != null) {
				dataType = args[0].GetDynamicBinding().GetDataType();
			}
			return new FunctionArg(new MetaInfo(-1, "", "", "", "", GetName(), GetName(), dataType, 0, 0, 0, 0, false, false, false, true, true, false,
				 false, null, null, null), null);
		}
	}
}
