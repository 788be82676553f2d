/*
 * Fills the shared DevicesContainer.AllDevices list from an XML device configuration. It loads a
 * fixed network file first, and if that load fails, a copy under the user's Personal folder in a
 * subfolder named after the executing assembly's name and version. The TransmisjionMode text of
 * each Device node picks the DefaultDevice subclass to create. Values from the node's child
 * elements are copied onto that device before it is added. A failure of both sources is only
 * logged; Execute sets no Status and completes either way.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Caliburn.Micro;
using EcoUpdater.Helpers;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Logger;
using Belretix.Serial;

namespace EcoUpdater.StepModels
{
    internal class LoadDevicesFromHexCrypt : BaseStep
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Primary source; GetLocalPath supplies the fallback tried only when this load returns
        /// false.
        /// </summary>
        private readonly string Belretix4PathToHexCryptDevConf = @"\\fileserver.example\PROGRAMY\Doweryfikacji\XmegaBootloader\HexCrypt\HexCryptDevConf.xml";

        public LoadDevicesFromHexCrypt(IEventAggregator eventAggregator, ILogger logger,SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer,delayTimer)
        {
            _logger = logger;
        }

        public override Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            if (!LoadDevices(Belretix4PathToHexCryptDevConf))
            {
                if (!LoadDevices(GetLocalPath()))
                {
                    // Only logged: no exception leaves Execute, and devices loaded earlier by
                    // other means stay in the list.
                    _logger.Error(new Exception(Resources.Error_LoadDeviceList));
                }
            }

            // Execute does all its work synchronously and returns an already scheduled
            // one-millisecond delay as its task.
            return Task.Delay(1);
        }

        /// <summary>
        /// Any exception returns false, whether from a missing file, a missing DeviceList node or a
        /// bad value in one device. Devices added before the failure are taken out again, so the
        /// fallback file does not add them twice.
        /// </summary>
        private bool LoadDevices(string path)
        {
            var loadedBefore = _devicesContainer.AllDevices.Count;
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(path);

                var node = xmlDoc.SelectSingleNode("/HexCryptDeviceConfig/DeviceList");
                var xmlNodeList = node.SelectNodes("Device");
                // An existing but empty DeviceList returns true with nothing added, so the local
                // fallback is not tried.
                foreach (XmlNode device in xmlNodeList)
                {
                    CreateDevice(device);
                }

                return true;
            }
            catch
            {
                // For example, with 4 devices before the load and 2 added before a bad value, this
                // is RemoveRange(4, 2), which leaves the first 4.
                _devicesContainer.AllDevices.RemoveRange(loadedBefore, _devicesContainer.AllDevices.Count - loadedBefore);
                return false;
            }
        }

        private void CreateDevice(XmlNode device)
        {

            // A Device node without this element throws NullReferenceException, which aborts and
            // rolls back the whole file.
            var type = device["TransmisjionMode"].InnerText;
            DefaultDevice newDevice = null;
            // The string switch is exact and case-sensitive. Each V2 name builds the same class as
            // its non-V2 name. "DefaultDevice" and any unknown text create nothing, and the node
            // is skipped without error.
            switch (type)
            {
                

                case "DefaultEcoDevice":
                    newDevice = new DefaultEcoDevice();
                    break;
                case "DefaultEcoDeviceV2":
                    newDevice = new DefaultEcoDevice();
                    break;

                case "DefaultGazModem2MixedDevice":
                    newDevice = new DefaultGazModem2MixedDevice();
                    break;
                case "DefaultGazModem2MixedDeviceV2":
                    newDevice = new DefaultGazModem2MixedDevice();
                    break;


                case "ecomax200":
                    newDevice = new EcoMax200();
                    break;

                case "DefaultEcoMax800Device":
                    newDevice = new DefaultEcoMax800Device();
                    break;
                case "DefaultEcoMax2xxDevice":
                    newDevice = new DefaultEcoMax2xxDevice();
                    break;
                case "DefaultEcoKomDevice":
                    newDevice = new DefaultEcoKomDevice();
                    break;

                // The "ecolambda" entry maps to the low-baud variant of the Eco device.
                case "ecolambda":
                    newDevice = new DefaultEcoDeviceLowBaud();
                    break;
                case "DefaultEcoTouch":
                    newDevice = new DefaultEcoTouch();
                    break;
                case "DefaultDevice":

                    break;
            }

            if (newDevice != null)
            {
                SetDeviceDetailsAndAddDeviceToContainer(newDevice, device);
            }
        }

        private void SetDeviceDetailsAndAddDeviceToContainer(DefaultDevice newDevice, XmlNode device)
        {
            newDevice.Name = device["Name"].InnerText;

            ushort tmpval=0x0000;
            // HexNumber parses "1A" as 26 but rejects a "0x" prefix. TryParse then leaves 0
            // instead of throwing, so an unreadable B_ID gives 0 rather than failing the file.
            UInt16.TryParse(device["B_ID"].InnerText, System.Globalization.NumberStyles.HexNumber, null, out tmpval);
            newDevice.DevIDFromHexCrypt = tmpval;

            // Unlike the hex fields, Baudrate is decimal, and bad text throws FormatException,
            // which rolls back the whole file.
            newDevice.BaudrateFromHexCrypt = Convert.ToInt32(device["Baudrate"].InnerText);

           
            tmpval = 0x0000;
            UInt16.TryParse(device["Address"].InnerText, System.Globalization.NumberStyles.HexNumber, null, out tmpval);
            newDevice.AddressFromHexCrypt = tmpval;

            // This is an exact type comparison, so an instance of a subclass of these three is not
            // matched. Only these types read isMaster, so other device types need no such element.
            if (newDevice.GetType() == typeof(DefaultEcoDevice) || newDevice.GetType() == typeof(DefaultGazModem2MixedDevice) || 
                newDevice.GetType() == typeof(DefaultEcoDeviceLowBaud))
            {
                newDevice.IsMaster = Convert.ToBoolean(device["isMaster"].InnerText);
            }

            // IdEmpty is parsed as decimal, not hex; a value above 65535 throws OverflowException.
            newDevice.IdEmptyFromHexCrypt = Convert.ToUInt16(device["IdEmpty"].InnerText);
            var tmpInt = Convert.ToInt32(device["TimeAfterUpdate"].InnerText);
            // The file can only raise the wait, never lower it: if the new object starts at 3000
            // and the file says 1000, 3000 is kept.
            if ( tmpInt > newDevice.ExtraTimeAfterUpdate)
            {
                newDevice.ExtraTimeAfterUpdate = tmpInt;
            }
            tmpInt = Convert.ToInt32(device["TimeBeforeUpdate"].InnerText);
            if (tmpInt > newDevice.ExtraTimeBeforeUpdate)
            {
                newDevice.ExtraTimeBeforeUpdate = tmpInt;
            }

            // A file value of 0 keeps the object's own StructVersion; a value above 255 throws
            // OverflowException.
            if (Convert.ToByte(device["DefaultStructVersion"].InnerText) != 0)
            {
                newDevice.StructVersion = Convert.ToByte(device["DefaultStructVersion"].InnerText);
            }

            // Convert.ToBoolean accepts "True" or "false" in any case, while "1" throws
            // FormatException.
            newDevice.WorksWith4P = Convert.ToBoolean(device["Protocol_4P"].InnerText);

            // The device is added only after every field has parsed, so a node that fails partway
            // adds nothing of its own.
            _devicesContainer.AllDevices.Add(newDevice);
        }

        private string GetLocalPath()
        {
            // On Windows, Personal is the user's Documents folder, so the result is
            // Documents\<assembly name>\<version>\HexCryptDevConf.xml.
            var localPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name.ToString();
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            var writePath = Path.Combine(localPath, assemblyName + @"\" + assemblyVersion);

            return Path.Combine(writePath, "HexCryptDevConf.xml");
        }
    }
}
