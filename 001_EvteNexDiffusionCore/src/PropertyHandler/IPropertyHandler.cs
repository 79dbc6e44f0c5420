using System;
using System.Collections.Generic;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.PropertyHandler
{
    /// <summary>
    /// Reads and writes named string properties, converting them to int, long, list, set or bool.
    /// Lookups that find nothing fall back to null, 0, false or the supplied default.
    /// </summary>
    public interface IPropertyHandler
    {
        /// <summary>
        /// This method call checks whether the required <code>key</code> property is in
        /// cluster configuration file.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>true if the property exists otherwise false</returns>
        bool PropertyExists (string key);

        /// <summary>
        /// This will get a property value back from the cluster configuration file which
        /// is loaded when the <code>PropertyFile</code> is instantiated. The <code>String</code> returned
        /// from this method will be trimmed of any whitespaces.
        /// If the property value is not found, null is returned.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>the property value, trimmed of any whitespace, is returned
        /// if the property is not found, null is returned</returns>
        string GetProperty(string key);

        /// <summary>
        /// This will get a proper value (either from the <code>Properties</code> object or
        /// from the default value (<code>defaultValue</code>). The property string returned from
        /// this method will be trimmed of any whitespaces.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <param name="defaultValue">the default value to use if the property is not found</param>
        /// <returns>the property value, trimmed of any whitespace, is returned
        /// if the property is not found, null is returned</returns>
        string GetProperty(string key, string defaultValue);

        /// <summary>
        /// This will get a property value from the <code>Properties</code> object returned from
        /// load method and compare it with any other string (<code>defaultValue</code>). If it
        /// exists in the properties object, then return it, otherwise return the
        /// default value that the user passed to the method.
        ///
        /// In this method, the user can pass the allowed values (<code>allowedValues</code>) in the
        /// cluster configuration file. So, the method checks whether the value
        /// found for the <code>key</code> matches one of these values (must be an exact
        /// match and case sensitive). If no match is found, user is warned with
        /// an <code>IllegalArgumentException</code> and this method is called again but is
        /// given an empty set of allowable values, which in turn will return the
        /// matching value that was found in the Properties object.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <param name="defaultValue">the default value to use if the property is not found</param>
        /// <param name="allowedValues">the list of allowed values that can be used for a property</param>
        /// <returns>the property value, trimmed of any whitespace, is returned
        /// if the property is not found, null is returned</returns>
        /// <exception cref="ArgumentException">thrown if value found for
        /// property does not match with any value in
        /// allowedValues</exception>
        string GetProperty(string key, string defaultValue, params string[] allowedValues);

        /// <summary>
        /// This method wraps the <code>getProperty(String key)</code> method to
        /// provide a slightly simpler way of handling any mandatory properties.
        /// For example, rather than doing a check for a null value on any mandatory property,
        /// this wrapper method will attempt to find the value by calling the <code>getProperty</code>
        /// method, and if it cannot be found, it will warn the system by throwing an
        /// <code>IllegalArgumentException</code>
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>the matching value for the key provided</returns>
        /// <exception cref="ArgumentException">thrown if value not found for property</exception>
        string GetMandatoryProperty(string key);

        /// <summary>
        /// This will update a property value to the <code>Properties</code> object returned
        /// from load method.
        /// </summary>
        /// <param name="key">the property name that you wish to set</param>
        /// <param name="value">the value to store for that property</param>
        void SetProperty(string key, string value);

        /// <summary>
        /// This will get a integer value from the <code>Properties</code> object returned from
        /// load method. It will convert the value found into an Integer and then
        /// return it via <code>intValue()</code> method.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>the property value, in integer format. If the property
        /// is not found, 0 (zero) is returned</returns>
        /// <exception cref="ArgumentException">thrown if value found for property does not match format</exception>
        int GetIntegerProperty(string key);

        /// <summary>
        /// This will get an integer value from the <code>Properties</code> object returned from
        /// load method.It will convert the value found and then
        /// return it, as an int. If it doesn't exist in the properties object, then return the
        /// default value that the user passed to the method.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <param name="defaultValue">the default value to use if the property is not found</param>
        /// <returns>the property value is returned, as a string,
        /// if the property is not found, the default value is used</returns>
        /// <exception cref="ArgumentException">thrown if value not found for property</exception>
        int GetIntegerProperty(string key, int defaultValue);

        /// <summary>
        /// This will get a long value from the <code>Properties</code> object returned
        /// from load method. It will convert the value found and then return it,
        /// as an long.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>the property value is returned, as a string,
        /// if the property is not found, 0 is used</returns>
        /// <exception cref="ArgumentException">thrown if value not found for property</exception>
        long GetLongProperty(string key);

        /// <summary>
        /// This will get an long value from the <code>Properties</code> object returned from
        /// load method. It will convert the value found and then
        /// return it, as an long. If it doesn't exist in the properties object, then return the
        /// default value that the user passed to the method.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <param name="defaultValue">the default value to use if the property is not found</param>
        /// <returns>the property value is returned, as a string,
        /// if the property is not found, the default value is used</returns>
        /// <exception cref="ArgumentException">thrown if value not found for property</exception>
        long GetLongProperty(string key, long defaultValue);

        /// <summary>
        /// This method takes a property that is a list of values, such as
        /// a=b,c,d and splits the values into java.util.List. This method will
        /// assume that values are separated by commas, but no other separator
        /// is available at this time.
        /// Each value is trimmed automatically of whitespaces.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>a list of objects, each a trimmed String, see above method description</returns>
        List<string> GetListProperty(string key);

        /// <summary>
        /// This method takes a property that is a list of values, such as
        /// a=b,c,d and splits the values into an OpenSmallSet.This method will
        /// assume that values are separated by commas, but no other separator
        /// is available at this time.
        /// Each value is trimmed automatically of whitespaces.
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>a set of objects, each a trimmed String, see above method description</returns>
        Set<string> GetSetProperty(string key);

        /// <summary>
        /// This method takes a property and converts it to a boolean value.
        /// The following strings are accepted as "true" values:
        /// "true", 
        /// "yes", 
        /// "on", 
        /// "1". 
        /// 
        /// Any other value will lead to a false value for that property
        /// (including nulls or missing entries)
        /// </summary>
        /// <param name="key">the property name that you are searching for</param>
        /// <returns>the property value, as a boolean, True if found, otherwise False</returns>
        bool GetBooleanProperty(string key);

    }
}
