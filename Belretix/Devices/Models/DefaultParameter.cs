/*
 * Parameter identified by ParamId. Min, Max and Value start at zero, and each instance gets its
 * own default ParameterConfiguration.
 */
namespace Belretix.Devices.Models
{
	public class DefaultParameter
	{
		public ushort ParamId { get; set; }
		public int Max { get; set; }
		public int Min { get; set; }
		public int Value { get; set; }
		public ParameterConfiguration Configuration { get; set; }

		public DefaultParameter(ushort paramId)
		{
			this.ParamId = paramId;
			this.Max = 0;
			this.Min = 0;
			this.Value = 0;
			this.Configuration = new ParameterConfiguration();
		}
	}
}
