/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using EcoUpdater.Common;

namespace Belretix.Serial.Helpers
{
    public class Enums
    {
        public Enums()
        {
        }
    }
}
