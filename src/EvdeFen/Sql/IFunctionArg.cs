// IFunctionArg: a function argument (or result) as known before evaluation: a literal value or column metadata.
namespace EvdeFen.Sql {
	public interface IFunctionArg {
		SqlValue GetStaticBinding();
		MetaInfo GetDynamicBinding();
	}
}
