/*
 * Read-only 64-bit address and 32-bit size exposed by implementing types.
 */
namespace Common
{
	public interface IAddressed
	{
		public ulong Address
		{
			get;
		}


		public uint Size
		{
			get;
		}
	}
}
