/*
 * Reads the startup command-line arguments into settings: the UI culture, a dead-recovery flag,
 * and a firmware path passed through activation data.
 */
using EcoUpdater.Helpers.Enums;
using System;
using System.Globalization;
using System.Linq;

namespace EcoUpdater.Model
{
    public class AppStartConfiguration
    {
        public CultureInfo Culture { get; private set; }
        public bool DeadRecovery { get; private set; }
        public string Port { get; private set; }
        public bool Automate { get; private set; }
        public string Firmware { get; private set; }
        public string ClickedFirmwarePath { get; set; }

        public void ParseAppParameters(string[] args)
        {
            if (Array.Exists(args, s => s.StartsWith("--language=", StringComparison.CurrentCultureIgnoreCase)))
            {
                // When --language= appears more than once, the last one wins. Only the Polish
                // aliases select pl-PL: --language=PL gives pl-PL and --language=de gives en-US.
                // Without the argument, Culture stays null.
                var language = Array.FindLast(args, s => s.StartsWith("--language=", StringComparison.CurrentCultureIgnoreCase));
                switch (language.Split('=')[1].ToLower())
                {
                    case "polski":
                    case "polish":
                    case "pl":
                    case "pl-pl":
                        Culture = new CultureInfo("pl-PL");
                        break;
                    default:
                        Culture = new CultureInfo("en-US");
                        break;
                }
            }

            if (Array.Exists(args, s => s.Equals("--dead-recovery", StringComparison.CurrentCultureIgnoreCase)))
            {
                DeadRecovery = true;
            }

            // ActivationArguments may be null, hence the null-conditional; when activation data
            // exists, its first entry becomes the clicked firmware path.
            var data = AppDomain.CurrentDomain.SetupInformation.ActivationArguments?.ActivationData;
            if(data != null)
                ClickedFirmwarePath = data.FirstOrDefault();

        }
    }
}
