/*
 * Parameter with an unsigned 16-bit Value hiding the base int Value.
 */
namespace Belretix.Devices.Models
{
	public class Default2BParameter : DefaultParameter
	{
		public ushort Value { get; set; }

		public Default2BParameter(ushort paramId)
			: base(paramId)
		{
			this.Value = 0;
		}
	}
}
