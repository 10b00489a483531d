// HASHBYTES(algorithm, value): the MD5, SHA1, SHA2_256 or SHA2_512 hash of a text (UTF-8) or binary value.
namespace rro230o {
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using EvdeFen.Sql;

	class HashBytesFunction : ScalarFunction {
		public HashBytesFunction() : base("HASHBYTES", 1, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// Only a NULL value gives NULL; the algorithm name is not checked for NULL here.
			if (IsNull(args[1])) {
				return null;
			}
			string algorithm = ValueConverter.GetValueAsString(args[0], "").ToUpperInvariant();
			// A byte[] is hashed as it is; any other value is hashed as the UTF-8 bytes of its
			// text.
			byte[] data = args[1] as byte[] ?? Encoding.UTF8.GetBytes(ValueConverter.GetValueAsString(args[1], ""));
			HashAlgorithm hash;
			// The name was upper-cased, so "sha2_256" is accepted; SHA and SHA1 both select SHA-1.
			switch (algorithm) {
			case "MD5":
				hash = MD5.Create();
				break;
			case "SHA":
			case "SHA1":
				hash = SHA1.Create();
				break;
			case "SHA2_256":
				hash = SHA256.Create();
				break;
			case "SHA2_512":
				hash = SHA512.Create();
				break;
			default:
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The hash algorithm '{0}' is not supported.", new object[] { algorithm }), new object[0]);
			}
			// The using statement disposes the hash object once ComputeHash has returned its byte
			// array.
			using (hash) {
				return hash.ComputeHash(data);
			}
		}
	}
}
