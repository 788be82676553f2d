/*
 * Parameter with an unsigned 32-bit Value hiding the base int Value.
 */
namespace Belretix.Devices.Models
{
	public class Default4BParameter : DefaultParameter
	{
		public uint Value { get; set; }

		public Default4BParameter(ushort paramId)
			: base(paramId)
		{
			this.Value = 0;
		}
	}
}
