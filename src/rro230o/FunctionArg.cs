// FunctionArg: a function argument or result binding: column metadata and/or a literal value.
using EvdeFen.Sql;

namespace rro230o {
	class FunctionArg : IFunctionArg {
		private readonly MetaInfo dynamicBinding;
		private readonly SqlValue staticBinding;

		public FunctionArg(MetaInfo dynamicBinding, SqlValue staticBinding) {
			this.dynamicBinding = dynamicBinding;
			this.staticBinding = staticBinding;
		}

		public SqlValue GetStaticBinding() { return staticBinding; }
		public MetaInfo GetDynamicBinding() { return dynamicBinding; }
	}
}
