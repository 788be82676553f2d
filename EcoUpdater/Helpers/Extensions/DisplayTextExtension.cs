/*
 * Extension that gives an enum value its localized display name. The Name in its DisplayAttribute
 * is looked up as a translation key, with the plain ToString text as the fallback.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace EcoUpdater.Helpers.Extensions
{
    public static class DisplayTextExtension
    {
        private static DisplayAttribute GetDisplayAttributeForEnum(Enum enumerator)
        {
            return enumerator.GetType().GetMember(enumerator.ToString()).First().GetCustomAttribute<DisplayAttribute>();
        }

        /// <summary>
        /// Zwraca tekst z display na podstawie klasy
        /// </summary>
        /// <param name="enumerator"></param>
        /// <returns></returns>
        public static string DisplayText(this Enum enumerator)
        {
            if (enumerator == null)
                return string.Empty;

            var result = enumerator.ToString();
            // Values outside the enum, such as flag combinations or cast numbers, have no member
            // to read an attribute from, so they return their ToString text.
            var isDefined = Enum.IsDefined(enumerator.GetType(), enumerator);

            if (!isDefined)
                return result;

            var attribute = GetDisplayAttributeForEnum(enumerator);
            if (attribute != null)
                result = I18nResources.TranslatorHelper.GetByName(attribute.Name);

            return result;
        }
    }
}
