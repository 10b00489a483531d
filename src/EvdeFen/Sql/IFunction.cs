// IFunction: a SQL scalar function the query engine can type (Prepare) and call (Evaluate).
namespace EvdeFen.Sql {
	public interface IFunction {
		string GetName();
		bool IsServerSideFunction();
		IFunctionArg Prepare(IFunctionArg[] args);
		object Evaluate(FunctionEvaluationContext context, object[] args);
	}
}
