/*
 * Groups four unsigned 32-bit fields, A to D, into one value type.
 */
namespace Zenbedor.lib {
	struct ABCDStruct {
		public uint A;
		public uint B;
		public uint C;
		public uint D;
	}
}
