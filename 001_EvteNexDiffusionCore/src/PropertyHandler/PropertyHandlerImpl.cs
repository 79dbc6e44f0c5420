using System;
using System.Collections.Generic;
using System.Text;
using Wintellect.PowerCollections;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.PropertyHandler
{
    /// <summary>
    /// A class that handles all the property requests from the various 
    /// classes within the Diffusion framework.
    /// </summary>
    public class PropertyHandlerImpl : IPropertyHandler
    {
        private Properties theProperties;

        /// <summary>
        /// Gets and sets the inner Java properties object
        /// used by this class. 
        /// </summary>
        protected Properties Properties
        {
            get { return theProperties; }
            // theProperties is never null. A null argument gives an empty set, for which every
            // lookup returns its default.
            set { theProperties = value == null ? new Properties() : value; }
        }

        /// <summary>
        /// Builds an instance of PropertyHandlerImpl
        /// that will return default values for all the properties.
        /// </summary>
        public PropertyHandlerImpl()
            : this(null) {}

        /// <summary>
        /// Builds an instance of PropertyHandlerImpl
        /// against an existing Java properties object.
        /// </summary>
        /// <param name="properties">An existing Java properties object</param>
        public PropertyHandlerImpl(Properties properties)
        {
            Properties = properties;
        }

        /// <summary>
        /// Gets a value indicating whether a property has been
        /// declared in the Diffusion properties.
        /// 
        /// @param key the property name that is being checked
        /// @return <code>True</code> if the property is declared, <code>False</code> otherwise
        /// </summary>
        public bool PropertyExists(string key)
        {
            // This goes through the virtual GetProperty, so a subclass's reload check runs here
            // too.
            return GetProperty(key) != null;
        }

        ///<summary>
        /// Gets the value of a String property.
        ///
        /// If an external property has been declared for this key in the
        /// Diffusion properties then this value is used, if not then a default
        /// value is used.
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property
        /// </summary> 
        public virtual string GetProperty(string key)
        {
            // Reading through this method applies the trimming rule to every typed getter.
            string value = Properties.GetProperty(key);

            if (value != null)
            {
                // remove any padding around the value
                value = value.Trim();

                // treat empty string as null
                if (value.Length == 0)
                {
                    // A whitespace-only value counts as unset, so defaults apply and
                    // PropertyExists returns false.
                    value = null;
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the value of a String property, using a default value if
        /// the property has not been defined.
        /// 
        /// If an external property has been declared for this key in the
        /// Diffusion properties then this value is used, if not then a default
        /// value is passed in.
        /// 
        /// @param key the property name that is being retrieved
        /// @param defaultValue the default value
        /// @return the value of the property, or the default value if not externally disclosed
        /// </summary>
        public string GetProperty(string key, string defaultValue)
        {
            // Defaults apply only when the value is absent or blank, never when it is malformed.
            return GetProperty(key) ?? defaultValue;
        }

        /// <summary>
        /// Gets the value of a String property, using a default value if
        /// the property has not been defined and ensuring that the property
        /// is within a list of known values.
        /// 
        /// If an external property has been declared for this key in the
        /// Diffusion properties then this value is used, if not then a default
        /// value is passed in.
        /// 
        /// @param key the property name that is being retrieved
        /// @param defaultValue the default value
        /// @param allowedValues a list of allowed values for the property
        /// @return the value of the property, or the default value if not externally disclosed
        /// @throws DiffusionPropertyException if the property value is not within the allowed list
        /// </summary>
        public string GetProperty(string key, string defaultValue, params string[] allowedValues)
        {
            // shortcut when no allowed values are specified
            if ((allowedValues == null) || (allowedValues.Length < 1))
            {
                // A null or empty list disables checking, so any value is accepted.
                return GetProperty(key, defaultValue);
            }

            // resolve the property - if not set return the default
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                // The default is returned without being checked against the allowed list.
                return defaultValue;
            }

            // loop through allowed values performing a constant case comparison
            // return the passed instance (not the resource value)
            foreach (string allowedValue in allowedValues)
            {
                // Matching ignores case, and the allowed spelling is returned. For example, stored
                // "TRUE" with allowed "true" returns "true".
                if (theProperty.Equals(allowedValue, StringComparison.InvariantCultureIgnoreCase))
                {
                    return allowedValue;
                }
            }

            // not found so build up the message 
            var messageBuilder = new StringBuilder("Property '");
            messageBuilder.Append(key);

            messageBuilder.Append("' value '");
            messageBuilder.Append(theProperty);
            // With key "mode", value "x" and allowed "a","b", the message reads "Property 'mode'
            // value 'x' is not one of the permitted values - 'a','b'".
            messageBuilder.Append("' is not one of the permitted values - ");

            // add the allowed values separated by commas
            bool needsDelimiter = false;
            foreach (string allowedValue in allowedValues)
            {
                if (needsDelimiter)
                {
                    messageBuilder.Append(",");
                }
                else
                {
                    needsDelimiter = true;
                }

                messageBuilder.Append("'");
                messageBuilder.Append(allowedValue);
                messageBuilder.Append("'");
            }

            throw new DiffusionPropertyException(messageBuilder.ToString());
        }

        /// <summary>
        /// Gets the value of a String property whose value is mandatory. 
        /// If the property is not declared externally, a runtime exception is thrown
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property
        /// @exception DiffusionPropertyException if the property is not declared
        /// </summary>
        public string GetMandatoryProperty(string key)
        {
            // resolve the property - if not set generate a runtime exception
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                throw new DiffusionPropertyException("Mandatory property " + key + " is not declared");
            }

            return theProperty;
        }

        /// <summary>
        /// Sets a property.
        /// 
        /// @param key the property name to set
        /// @param value the property value (which can be set to null)
        /// </summary>
        public void SetProperty(string key, string value)
        {
            string modifiedValue = value;
            if (modifiedValue != null)
            {
                modifiedValue = modifiedValue.Trim();
                if (modifiedValue.Length == 0)
                {
                    modifiedValue = null;
                }
            }

            // Writes follow the same rule as reads: null or whitespace removes the key, so later
            // lookups see it as unset.
            if (modifiedValue == null)
            {
                Properties.Remove(key);
            }
            else
            {
                // The value is stored trimmed, for example " 10 " becomes "10".
                Properties.SetProperty(key, modifiedValue);
            }
        }

        /// <summary>
        /// Gets the integer value of a property whose value is mandatory. 
        /// If the property is not declared externally, a runtime exception is thrown
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property as an integer
        /// @exception DiffusionPropertyException if the property is not declared or not a valid integer
        /// </summary>
        public int GetIntegerProperty(string key)
        {
            // resolve the property - if not set generate a runtime exception, if not an integer
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                throw new DiffusionPropertyException("Property " + key + " does not exist");
            }

            int intValue;
            // TryParse uses the current culture and permits surrounding whitespace and a sign.
            // "12.0" and out-of-range values such as "3000000000" fail and throw below.
            if (int.TryParse(theProperty, out intValue))
            {
                return intValue;
            }

            throw new DiffusionPropertyException("Property " + key + " value '" +
                                                 theProperty + "' is not a valid integer");
        }

        /// <summary>
        /// Gets the integer value of a String property, using a default value if
        /// the property has not been defined.
        /// 
        /// If an external property has been declared for this key in the
        /// Diffusion properties then this value is used, if not then a default
        /// value is passed in.
        /// 
        /// @param key the property name that is being retrieved
        /// @param defaultValue the default value
        /// @return the value of the property, or the default value if not externally disclosed
        /// @exception DiffusionPropertyException if not a valid integer
        /// </summary>
        public int GetIntegerProperty(string key, int defaultValue)
        {
            // resolve the property - return default if not set, throw if not an integer
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                return defaultValue;
            }

            int intValue;
            // A present but unparsable value throws instead of falling back to the default.
            if (int.TryParse(theProperty, out intValue))
            {
                return intValue;
            }

            throw new DiffusionPropertyException("Property " + key + " value '" +
                theProperty + "' is not a valid integer");
        }

        /// <summary>
        /// Gets the long value of a property whose value is mandatory. 
        /// If the property is not declared externally, a runtime exception is thrown
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property as a long
        /// @exception DiffusionPropertyException if the property is not declared or not a valid long
        /// </summary>
        public long GetLongProperty(string key)
        {
            // resolve the property - if not set generate a runtime exception, if not an integer
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                throw new DiffusionPropertyException("Property " + key + " does not exist");
            }

            long longValue;
            // The long range is used, so "3000000000" parses here but fails the integer getters.
            if (long.TryParse(theProperty, out longValue))
            {
                return longValue;
            }

            throw new DiffusionPropertyException("Property " + key + " value '" +
                                                 theProperty + "' is not a valid long");
        }

        /// <summary>
        /// Gets the long value of a String property, using a default value if
        /// the property has not been defined.
        /// 
        /// If an external property has been declared for this key in the
        /// Diffusion properties then this value is used, if not then a default
        /// value is passed in.
        /// 
        /// @param key the property name that is being retrieved
        /// @param defaultValue the default value
        /// @return the value of the property, or the default value if not externally disclosed
        /// @exception DiffusionPropertyException if not a valid long
        /// </summary>
        public long GetLongProperty(string key, long defaultValue)
        {
            // resolve the property - return default if not set, throw if not an integer
            string theProperty = GetProperty(key);
            if (theProperty == null)
            {
                return defaultValue;
            }

            long longValue;
            if (long.TryParse(theProperty, out longValue))
            {
                return longValue;
            }

            throw new DiffusionPropertyException("Property " + key + " value '" +
                                                 theProperty + "' is not a valid long");
        }

        /// <summary>
        /// Gets the value of a property as a List.
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property as a list of strings
        /// </summary>
        public List<string> GetListProperty(string key)
        {
            // resolve the property - return empty list if not set
            string theProperty = GetProperty(key);

            // Items are split on '&' and not trimmed individually. "a&&b" gives "a", "", "b", and
            // "a & b" gives "a " and " b".
            return theProperty == null
                       ? new List<string>()
                       : new List<string>(theProperty.Split('&'));
        }

        /// <summary>
        /// Gets the value of a property as a Set.
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property as a set of strings
        /// </summary>
        public Set<string> GetSetProperty(string key)
        {
            // resolve the property - return empty list if not set
            List<string> theList = GetListProperty(key);

            // Duplicate items collapse into one entry, and order is not kept.
            return new Set<string>(theList);
        }

        /// <summary>
        /// Gets the boolean value of a property.
        /// 
        /// @param key the property name that is being retrieved
        /// @return the value of the property as a boolean
        /// </summary>
        public bool GetBooleanProperty(string key)
        {
            // An unset value gives false. Any text other than "true" or "false" in any case throws
            // FormatException.
            return Convert.ToBoolean(GetProperty(key));
        }
    }
}
