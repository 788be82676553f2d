using Belretix.Configuration.DeviceModels;
using System.Collections.Generic;
using System.Linq;

namespace Belretix.Configuration.Models
{
	public class DevicesContainer
	{
		public List<DefaultDevice> AllDevices { get; private set; }
		public DefaultDevice SelectedDevice { get; set; }

		/// <summary>
		/// Devices searched by speed number. e.g Key 19200 Value List<Device>
		/// </summary>
		public Dictionary<int, List<DefaultDevice>> DevicesSearchedForSpeed { get; private set; }

		/// <summary>
		/// Devices detected by speed number. e.g Key 19200 Value List<Device>
		/// </summary>
		public Dictionary<int, List<DefaultDevice>> DevicesDetectedForSpeed { get; private set; }

		/// <summary>
		/// All devices from DevicesSearchedForSpeed and DevicesDetectedForSpeed
		/// </summary>
		public Dictionary<int, List<DefaultDevice>> AllDevicesForSpeed
		{
			// Builds a fresh dictionary on every get, so clearing or adding keys on the result
			// leaves the sources as they are.
			get
			{
				// The lists are copied too, so devices merged in below stay out of
				// DevicesDetectedForSpeed's own lists.
				var dictionary = DevicesDetectedForSpeed.ToDictionary(x => x.Key, x => new List<DefaultDevice>(x.Value));

				foreach (var element in DevicesSearchedForSpeed)
				{
					if (!dictionary.ContainsKey(element.Key))
					{
						dictionary.Add(element.Key, element.Value);
						continue;
					}

					// The key is known to exist here, so this looks up the same list an indexer
					// would.
					var devicesFromSpeed = dictionary.Where(x => x.Key == element.Key).FirstOrDefault().Value;

					foreach (var device in element.Value)
					{
						// Devices are merged by Name only; a searched device with the same name as
						// a detected one is dropped.
						if (!devicesFromSpeed.Any(x => x.Name == device.Name))
							devicesFromSpeed.Add(device);
					}
				}

				return dictionary;
			}
		}

		public DevicesContainer()
		{
			this.AllDevices = new List<DefaultDevice>();
			this.DevicesSearchedForSpeed = new Dictionary<int, List<DefaultDevice>>();
			this.DevicesDetectedForSpeed = new Dictionary<int, List<DefaultDevice>>();
		}

		public void Clear()
		{
			this.SelectedDevice = null;
			// This clears only a temporary merged copy; the two lines below do the actual
			// clearing.
			this.AllDevicesForSpeed.Clear();
			this.DevicesDetectedForSpeed.Clear();
			this.DevicesSearchedForSpeed.Clear();
		}
	}
}
