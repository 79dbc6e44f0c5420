/*
 * Maps enum values to and from the text of their DescriptionAttribute, falling back to the member
 * name when a member has no such attribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString(CultureInfo.InvariantCulture));
            DescriptionAttribute attribute
                    = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute))
                        as DescriptionAttribute;
            if (attribute != null)
                return attribute.Description;

            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scans each field of T in declaration order and returns the first whose description, or
        /// whose name if it has no description, equals the text exactly and case-sensitively. A
        /// non-enum T throws InvalidOperationException, and no match throws ArgumentException.
        /// </summary>
        public static T GetValueFromDescription<T>(string description)
        {
            Type type = typeof(T);

            if (!type.IsEnum) 
				throw new InvalidOperationException();
            foreach (var field in type.GetFields())
                if (Attribute.GetCustomAttribute(field,
                    typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
                {
                    if (attribute.Description == description) return (T)field.GetValue(null);
                }
                else
                {
                    if (field.Name == description) return (T)field.GetValue(null);
                }
            throw new ArgumentException("Not found: " + description);
        }
    }
}
