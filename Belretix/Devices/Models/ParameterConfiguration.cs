namespace Belretix.Devices.Models
{
	/// <summary>
	/// Scaling settings applied when a parameter value is read or written.
	/// </summary>
	public class ParameterConfiguration
	{
		public byte WeightAndUnit { get; set; }
		public byte Multiplier { get; set; }
		public byte Offset { get; set; }

		/// <summary>
		/// Basic configuration constructor
		/// </summary>
		/// <param name="weightAndUnit">Default weight and unit for reading or writing</param>
		/// <param name="multiplier">Default multiplier for reading or writing</param>
		/// <param name="offset">Default offset for reading or writing</param>
		public ParameterConfiguration(byte weightAndUnit, byte multiplier, byte offset)
		{
			this.WeightAndUnit = weightAndUnit;
			this.Multiplier = multiplier;
			this.Offset = offset;
		}

		/// <summary>
		/// Empty configuration constructor for parameters without specific settings
		/// </summary>
		public ParameterConfiguration()
		{
			// A multiplier of 1 and an offset of 0 leave the raw value unchanged.
			this.WeightAndUnit = 0x0;
			this.Multiplier = 0x01;
			this.Offset = 0x00;
		}
	}
}
