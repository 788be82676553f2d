using System.Collections.Generic;

namespace Belretix.Devices.Models
{
	/// <summary>
	/// One profile of a configuration: its parameter values plus a reserved byte area sized by the
	/// caller.
	/// </summary>
	public class ConfigurationProfile
	{
		public List<DefaultParameter> Data { get; set; }		//list of profile parameters
		public byte[] Reserved { get; set; }					//reserved configuration area

		public string Name { get; set; }						//profile name
		public byte Menu0 { get; set; }							//profile id byte 1 in profile selection menu
		public byte Menu1 { get; set; }                       //profile id byte 2 in profile selection menu

		/// <summary>
		/// Configuration constructor
		/// </summary>
		/// <param name="reservedArraySize"></param>
		public ConfigurationProfile(int reservedArraySize)
		{
			this.Data = new List<DefaultParameter>();
			this.Name = "";
			this.Menu0 = 0;
			this.Menu1 = 0;

			// Reserved stays null when the size is zero or negative, so callers must null-check it
			// before use.
			if (reservedArraySize > 0)
				this.Reserved = new byte[reservedArraySize];
		}
	}
}
