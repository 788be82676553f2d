using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretix.Devices.Models
{
	public class ReadedConfigDescription
	{
		public ushort StructureVersion { get; set; }
		public ushort DeviceId { get; set; }
		public ushort ParametersVersion { get; set; }
		public ushort ProfilesNumber { get; set; }
		public ushort ProfilesNamesLength { get; set; }
		public ushort FLDataSizeAndProfilesMenuRange { get; set; }
		public ushort PPCNumber { get; set; }                       //profile parameters
		public ushort UPCNumber { get; set; }                       //device important parameters
		public ushort NP1BCNumber { get; set; }                     //device non editables 1 byte
		public ushort NP2BCNumber { get; set; }                     //device non editables 2 bytes
		public ushort NP4BCNumber { get; set; }                     //device non editables 4 bytes

		public List<DefaultParameter> EditableParameters { get; set; }		//profile parameters + device important parameters, for display
		public List<DefaultParameter> NonEditableParameters { get; set; }	//device non editables, for display
		public List<DefaultParameter> CommonParameters { get; set; }        //device parameterss

		public List<ConfigurationProfile> Profiles { get; set; }            //profiles parameters

		public byte[] ConfigGeneralData { get; set; }                       //general data of config and profiles
		public byte[] ConfigParamsViewData { get; set; }                    //data of config parameters for View in read form
		public string ConfigProfilesMenuText { get; set; }                  //profiles menu range for generate from file

		public bool IsLoadedDefaultConfigFromFile { get; set; }
		public bool IsLoadedCurrentConfigFromFile { get; set; }

		/// <summary>
		/// Parses a configuration header: 12 fixed bytes, then 2-byte parameter ids in the order
		/// editable, then non-editable 1-, 2- and 4-byte.
		/// </summary>
		public ReadedConfigDescription(byte[] data)
		{
			this.StructureVersion = data[0x00];
			// Only DeviceId is two bytes; every other count is a single byte that is widened.
			this.DeviceId = BitConverter.ToUInt16(data.Skip(0x01).Take(0x02).ToArray(), 0);
			this.ParametersVersion = data[0x03];
			this.ProfilesNumber = data[0x04];
			this.ProfilesNamesLength = data[0x05];
			this.FLDataSizeAndProfilesMenuRange = data[0x06];
			this.PPCNumber = data[0x07];
			this.UPCNumber = data[0x08];
			this.NP1BCNumber = data[0x09];
			this.NP2BCNumber = data[0x0A];
			this.NP4BCNumber = data[0x0B];

			this.EditableParameters = new List<DefaultParameter>();
			this.NonEditableParameters = new List<DefaultParameter>();
			this.CommonParameters = new List<DefaultParameter>();
			this.Profiles = new List<ConfigurationProfile>();

			//get all editable parameters indexes 2p
			for (int i = 0, j = 0x0C; i < ((PPCNumber + UPCNumber) * 2); i += 2)
			{
				//editable 2P parameters
				var param = new DefaultParameter(BitConverter.ToUInt16(
										  data.Skip(j + i).Take(2).ToArray(), 0)
						  );

				this.EditableParameters.Add(param);
			}

			// CommonParameters repeats the UPC part of the editable ids, skipping the first PPC
			// entries.
			for (int i = (2 * this.PPCNumber); i < ((PPCNumber + UPCNumber) * 2); i += 2)
			{
				var param = new DefaultParameter(BitConverter.ToUInt16(
										  data.Skip(0x0C + i).Take(2).ToArray(), 0));

				this.CommonParameters.Add(param);
			}

			//get all no editable parameters indexes 2p
			for (int i = 0, j = 0x0C + ((PPCNumber + UPCNumber) * 2); i < ((NP1BCNumber + NP2BCNumber + NP4BCNumber) * 2); i += 2)
			{
				DefaultParameter param;

				// The order is 1-byte, then 2-byte, then 4-byte. The type is chosen by position
				// against the running counts.
				if (i >= 2 * (this.NP1BCNumber + this.NP2BCNumber))	// is 4b parameter
				{
					param = new Default4BParameter(BitConverter.ToUInt16(
												data.Skip(j + i).Take(2).ToArray(), 0));
				}
				else if (i >= 2 * (this.NP1BCNumber))       // is 2b parameter
				{
					param = new Default2BParameter(BitConverter.ToUInt16(
												data.Skip(j + i).Take(2).ToArray(), 0));
				}
				else    // is 1b parameter
				{
					param = new DefaultParameter(BitConverter.ToUInt16(
												data.Skip(j + i).Take(2).ToArray(), 0));
				}

				this.NonEditableParameters.Add(param);
			}

			// create empty profiles
			for (int i = 0; i < this.ProfilesNumber; i++)
			{
				this.Profiles.Add(new ConfigurationProfile(
					this.FLDataSizeAndProfilesMenuRange - 2)
				);

				// create empty data for added profile
				for (int j = 0; j < this.PPCNumber; j++)
				{
					// Each profile gets an empty slot per profile parameter, in the same id order
					// as the first PPC editable parameters.
					this.Profiles[i].Data.Add(
						new DefaultParameter(this.EditableParameters[j].ParamId)
					);
				}
			}

			// The full input buffer is kept by reference, not copied.
			this.ConfigGeneralData = data;
			this.ConfigParamsViewData = null;
		}
	}
}
