/*
 * Base for class-based enums whose instances are public static fields of T. Name reports the
 * wrapped enum value, ValueOf finds an instance by field name through reflection, and Values lists
 * the instances that match a nested enum type.
 */
namespace EvteNex.DiffusionCore.ExtensionMethods
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    #endregion

    public abstract class AdvancedEnum<T>
    {
        public Enum InternalEnum;

        public string Name
        {
            get
            {
                return InternalEnum.ToString();
            }
        }

        public static T ValueOf(string name)
        {
            // The name must match a public static field exactly, so ValueOf("Full") on
            // NotificationLevel returns Full. For an unknown name GetField returns null, and
            // calling GetValue on it throws NullReferenceException.
            return (T) typeof(T).GetField(name, BindingFlags.Static | BindingFlags.Public).GetValue(null);
        }

        public static IEnumerable<T> Values()
        {
            // Reflection names nested types Outer+Inner, so for a type Foo this looks for
            // Foo+FooEnum. When no such type exists, the method returns null rather than an empty
            // sequence.
            string enumTypeName = typeof(T).FullName + "+" + typeof(T).Name + "Enum";
            Type enumType = typeof(T).Assembly.GetType(enumTypeName);

            if (enumType != null)
            {
                return Enum.GetValues(enumType).Cast<object>()
                           .Select(item => ValueOf(Enum.GetName(enumType, item)));
            }

            return null;
        }
    }
}
