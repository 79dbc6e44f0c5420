using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Data;
using EvteNex.DiffusionCore.Messaging.Data.metadata;


namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// A record holds either free-form fields, whose positions are absolute, or fields shaped by
    /// metadata, where each slot in theFields matches one metadata child and a repeating or
    /// variable field's slot holds a nested List&lt;Object&gt;. Once MetaData is set, the
    /// index-based add, set and remove methods throw, so the two modes never mix.
    /// </summary>
    [Serializable]
    public class Record
    {
        #region Member Vars

        /// <summary>
        /// Instance of metadata corresponding to this record.
        /// </summary>
        public MRecordImpl MetaData { get; set; }

        /// <summary>
        /// Array list of the field values if the record is not defined by metadata.
        /// Or a list of fields values with the index indicating the offset within 
        /// the metadata if metadata has been provided.
        /// </summary>      
        private readonly List<Object> theFields = new List<Object>();  

        #endregion

        #region Constructors

        /// <summary>
        /// Create a JavaDM Record using metadata
        /// </summary>
        /// <param name="metadata">The IMRecord that defines the metadata for this record</param>
        /// <param name="fields">An array of text fields to initially populate the record with</param>
        public Record(IMRecord metadata, params string[] fields)
        {
            // A null metadata argument falls through to the free-form path rather than failing, so
            // callers can use this overload whether or not they have metadata.
            if (metadata != null)
            {
                SetMetaData(metadata, fields);
            }
            else
            {
                // Exceptions from AddFields are only logged here, so a failing constructor still
                // yields a record, possibly with fewer fields than supplied.
                try
                {
                    AddFields(fields);
                }
                catch (Exception e)
                {
                    LogService.Info(e);
                }
            }
        }     

        /// <summary>
        /// Create a JavaDM Record without metadata
        /// </summary>
        /// <param name="fields">An array of fields to populate the Record with.</param>        
        public Record(params string[] fields)
        {
            // As in the other constructor, failures are logged and swallowed rather than thrown to
            // the caller.
            try
            {
                AddFields(fields);
            }
            catch (Exception e)
            {
                LogService.Info(e);
            }
        }          

        #endregion

        #region Methods        

        /// <summary>
        /// Validates and sets the metadata and populates the record appropriately.
        /// </summary>        
        private void SetMetaData(IMRecord metadata, params string[] fields)
        {
            // Only record-typed metadata is accepted; any other topic data type throws before
            // MetaData is assigned.
            if (metadata.Message.TopicDataType.ToString() != TopicDataType.RECORD)
            {
                throw new DiffusionMessageException("Metadata is not of type " + TopicDataType.RECORD);
            }

            // Message-level metadata must wrap exactly one record, and that child becomes the
            // record's metadata; zero or two children both throw.
            if (metadata.IsMessage)
            {
                var message = (IMMessage)metadata;
                if (message.ChildCount != 1)
                {
                    throw new DiffusionMessageException("Specified message metadata has " + message.ChildCount + " records defined - must be 1.");
                }
                MetaData = (MRecordImpl) message.ChildNodes[0];
            }
            else
            {
                MetaData = (MRecordImpl) metadata;
            }

            // No fields, or an empty array, means every slot is filled from metadata defaults
            // instead of being parsed.
            if (fields == null || fields.Length == 0)
            {
                InitialiseToDefaults();
            }
            else
            {
                InitialiseToFields(fields);
            }
        }        

        /// <summary>
        /// Adds the fields to the record
        /// </summary>
        /// <param name="fields">The field values to add; null values are stored as empty fields.</param>
        public void AddFields(params String[] fields)
        {
            // Appending by position would break the one-slot-per-metadata-field layout, so this is
            // refused once metadata is set.
            if (MetaData != null)
            {
                throw new DiffusionMessageException("Cannot add fields to a record with metadata.");
            }

            if (fields != null)
            {
                foreach (String field in fields)
                {
                    // A null entry still takes a slot, stored as an empty string, so later indexes
                    // keep their positions.
                    theFields.Add((field ?? string.Empty));
                }
            }
        }


        /// <summary>
        /// Adds the fields off of any collection that is of a type implementing IEnumerable
        /// as long as each field is of a type that toString exists for you can use a List, HashSet, Array, etc.
        /// </summary>
        /// <typeparam name="T">any type that can be boxed to/Converted toString</typeparam>
        /// <param name="fields">an enumerable</param>
        public void AddFields<T>(ICollection<T> fields)
        {
            if (MetaData != null)
            {
                throw new DiffusionMessageException("Can not add fields to a record with metadata");
            }

            if (fields != null)
            {
                foreach(object field in fields)
                {
                    // Each item is stored as its ToString text, so the record keeps strings
                    // whatever the element type; null becomes an empty string.
                    theFields.Add((field != null ? field.ToString() : string.Empty));
                }
            }
        }

        /// <summary>
        /// Sets the field at the given index.
        /// Only permitted when metadata has not been set.
        /// </summary>        
        public void AddField(int index, String field)
        {
            if (MetaData != null)
            {
                throw new DiffusionMessageException("Can not add fields to a record with metadata");
            }
            // This replaces an existing slot and does not grow the list; an index outside
            // 0..Count-1 is rethrown as a DiffusionMessageException.
            try
            {
                if (field != null)
                {
                    theFields[index] = field;
                }
                else
                {
                    theFields[index] = string.Empty;
                }  
           
            }
            catch (Exception e)
            {                
                throw new DiffusionMessageException("Index out of bounds: ",e);
            }

        }

        /// <summary>
        /// Remove a field at a given index from the record
        /// This is typically used for filtering out data in conjunction with the 
        /// subscriptionFilter
        /// </summary>
        /// <param name="index">The index of the field to remove</param>
        /// <returns>The value of the now removed field.</returns>
        public String RemoveField(int index)
        {
            
            if (MetaData != null)
            {
                throw new DiffusionMessageException("Cannot remove fields from a record with metadata");
            }
            try
            {
                // The value is read before removal so it can be returned; every later field shifts
                // down by one index.
                string val = (string)theFields[index];
                theFields.RemoveAt(index);
                return val;
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException("Index out of bounds",e);
            }
        }

        /// <summary>
        /// Sets a field to the specified field text.  This needs to be used carefully as
        /// the field may be a repeating/variable field.  If so, then the required index is lost.
        /// </summary>
        /// <param name="index">The field index</param>
        /// <param name="field">The field text</param>
        public void SetField(int index, string field)
        {
            if (MetaData != null)
            {
                throw new DiffusionMessageException("Can not set value by absolute index within a record with metadata");
            }
            try
            {
                if (field != null)
                {
                    theFields[index] = field;
                }
                else
                {
                    theFields[index] = string.Empty;
                }
                
            }
            catch (Exception)
            {
                throw;
            }            
        }

        /// <summary>
        /// Update the value(s) for a field in this record. If this is a repeating or variable
        /// field then, by definition, more than one value is supported.
        /// 
        /// If this is not a repeating/variable field then a single value will be expected.
        /// If a null, or empty, set of values are provided then the default is assigned.
        /// If a null value is provided then the default is assigned.
        /// 
        /// If this is a repeating field then it will be populated with the number of values supplied,
        /// padded out to its minimum required number with the default value if required.  Values provided
        /// in excess of its maximum will result in an exception.
        /// 
        /// All field values will attempt to be converted to their specified (by metadata) internal representation:
        /// 
        /// DATE       - can be DateTime or a long
        /// INTEGER    - any number type inc. single character strings are supported.
        /// DECIMAL    - any number type inc. single character strings are supported.
        /// CHARACTER  - single character, boolean or single character strings are supported.
        /// STRING     - any object supported
        /// BOOLEAN    - any boolean and all character zero and non-zero are true and false.
        /// </summary>
        /// <param name="name">The name of the field as defined in metadata to set the new value with.</param>
        /// <param name="values">One or more values to set as the field value(s)</param>
        public void SetField(String name, params Object[] values)
        {
            // Lookup by name throws when there is no metadata or the name is unknown, so the code
            // below always has a valid slot.
            int index = GetMetadataFieldIndex(name);

            var field = GetMetadataField(index);

            Multiplicity m = field.Multiplicity;
            // A null params array is treated as no values, so a single field gets its default and
            // a repeating field gets only its minimum count of defaults.
            values = values ?? new Object[0];
            // The maximum is checked before parsing, so a call with too many values leaves the
            // stored values unchanged.
            if(m.HasMaximum && values.Length > m.Maximum)
            {
                throw new DiffusionMessageException(
                    String.Format("Too many values specified for '{0}', maximum is {1}.",
                        name, m.Maximum));
            }

            if (m.IsSingle)
            {
                // Extra values are ignored for a single field; only values[0] is used, and a null
                // or missing value resets it to the initial default.
                if (values.Length == 0 || values[0] == null)
                {
                    theFields[index] = field.InitialDefaultValue;
                }
                else
                {
                    try
                    {
                        theFields[index] = field.Parse(values[0]);
                    }
                    catch (Exception)
                    {
                        throw new DiffusionMessageException(
                            String.Format("Unable to parse value '{0}' to '{1}'.",
                                values[0], field.DataType));
                    }
                }
            }
            else
            {
                // Values are collected in a new list and swapped in only at the end, so a parse
                // failure part-way leaves the old values in place.
                var repeatList = new List<Object>();
                foreach(var value in values)
                {
                    if(value == null)
                    {
                        repeatList.Add(field.InitialDefaultValue);
                    }
                    else
                    {
                        try
                        {
                            repeatList.Add(field.Parse(value));                            
                        }
                        catch (Exception)
                        {
                            throw new DiffusionMessageException(
                                String.Format("Unable to parse value '{0}' to '{1}'.",
                                    values[0], field.DataType));
                        }
                    }
                }

                // Short input is padded with defaults up to the minimum, e.g. a minimum of 3 with
                // one value stored gives [v, d, d].
                int min = m.Minimum;
                while(repeatList.Count < min)
                {
                    repeatList.Add(field.InitialDefaultValue);
                }

                theFields[index] = repeatList;                
            }           
        }

        /// <summary>
        /// Update the value of a repeating field in this record.
        ///
        /// All field values will attempt to be converted to their specified (by metadata) internal representation:
        /// 
        /// DATE       - can be DateTime or a long
        /// INTEGER    - any number type inc. single character strings are supported.
        /// DECIMAL    - any number type inc. single character strings are supported.
        /// CHARACTER  - single character, boolean or single character strings are supported.
        /// STRING     - any object supported
        /// BOOLEAN    - any boolean and all character zero and non-zero are true and false. 
        /// </summary>
        /// <param name="name">The name of the field as defined in metadata.</param>
        /// <param name="index">The index of the field to set the value for</param>
        /// <param name="value">The new value of the field at index</param>
        public void SetField(String name, int index, Object value)
        {
            int mIndex = GetMetadataFieldIndex(name);            

            var field = GetMetadataField(mIndex);

            // Negative indexes are rejected here; indexes past the end are checked below once the
            // current list is known.
            if(index < 0)
            {
                throw new DiffusionMessageException(
                    String.Format("Field '{0}', index {1} is out of bounds.", name, index));
            }            

            Multiplicity m = field.Multiplicity;
            if(!m.IsRepeating)
            {
                throw new DiffusionMessageException(
                    String.Format("Unable to set field '{0}' value with index as it is not a repeating field.", name));
            }

            // The slot for a repeating field holds a List<Object>, so the value is replaced in
            // place at a position that must already exist.
            List<Object> current = (List<Object>) theFields[mIndex];
            if(index > current.Count-1)
            {
                throw new DiffusionMessageException(
                    String.Format("Field '{0}', index {1} is out of bounds.", name, index));
            }

            if (value != null)
            {
                try
                {
                    current[index] = field.Parse(value);
                }
                catch (Exception)
                {
                    throw new DiffusionMessageException(String.Format("Unable to parse value '{0}' to {1}.",
                                                                   value, field.DataType));
                }
            }                        
            else
            {
                current[index] = field.InitialDefaultValue;
            }
        }

        /// <summary>
        /// Update the values of a repeating (or variable) field in this record.
        /// The field name must exist in associated metadata, otherwise an exception is raised.
        /// All values will be convertible to their internal representation or an exception will be raised.
        /// </summary>
        /// <typeparam name="T">any type that can be converted to a string</typeparam>
        /// <param name="name">the name of the field</param>
        /// <param name="values">the values to set to the field, can be null to just set to the default value</param>
        public void SetFieldValues<T>(String name, ICollection<T> values)
        {
            if (values == null)
            {
                SetField(name);
            }
            else
            {
                // Each element is boxed to Object and passed as a separate value, so each one is
                // counted for the maximum check and parsed on its own.
                SetField(name, values.Cast<Object>().ToArray());
            }
        }

        /// <summary>
        /// Adds the values to the end of the current repeating field's values.
        /// The field name must exist in associated metadata, otherwise an exception is raised.
        /// All values will be convertible to their internal representation or an exception will be raised.
        /// 
        /// </summary>
        /// <param name="name">The name of the field as defined in metadata to append the values to.</param>
        /// <param name="values">The values to append to the field. </param>
        /// <returns>The number of values in the field.</returns>
        public int AppendToField(String name, params Object[] values)
        {
            int index = GetMetadataFieldIndex(name);

            var field = GetMetadataField(index);

            Multiplicity m = field.Multiplicity;
            if (m.IsSingle)
            {
                throw new DiffusionMessageException("Cannot append values to a single multiplicity field.");
            }

            // The stored list is changed in place, and the count is taken before anything is added
            // so the maximum check covers old and new values together.
            List<Object> repeatList = (List<Object>) theFields[index];
            int currentCount = repeatList.Count;
           
            // Appending nothing is allowed and just reports the current count.
            if(values == null || values.Length == 0)
            {
                return currentCount;
            }

            // For example, a maximum of 5 with 3 values present allows at most 2 more; 3 more
            // throws before anything is added.
            if (m.HasMaximum && values.Length + currentCount > m.Maximum)
            {
                throw new DiffusionMessageException(
                    String.Format("Too many values specified for '{0}', maximum is {1}.",
                        name, m.Maximum));
            }
            
            // Values are parsed and added one at a time, so a parse failure leaves the values
            // before it already appended.
            foreach(var value in values)
            {
                if(value == null)
                {
                    repeatList.Add(field.InitialDefaultValue);
                }
                else
                {
                    try
                    {
                        repeatList.Add(field.Parse(value));                            
                    }
                    catch (Exception)
                    {
                        throw new DiffusionMessageException(
                            String.Format("Unable to parse value '{0}' to '{1}'.",
                                value, field.DataType));
                    }
                }
            }

            return repeatList.Count;
        }

        /// <summary>
        /// Adds the values to the end of the current repeating field's values.
        /// The field name must exist in associated metadata, otherwise an exception is raised.
        /// All values will be convertible to their internal representation or an exception will be
        /// raised.
        /// </summary>
        /// <typeparam name="T">any type that can be converted toString for storage</typeparam>
        /// <param name="name">The name of the field as defined in metadata to append the values to</param>
        /// <param name="values">The values to append to the field.  if null or empty nothing is added</param>
        /// <returns>The number of values in the field.</returns>
        public int AppendToField<T>(String name, ICollection<T> values)
        {
            if (values == null)
            {
                return AppendToField(name);
            }
            // Each element is boxed to Object and goes through the params overload, so parsing and
            // the maximum check are the same.
            return AppendToField(name, values.Cast<Object>().ToArray());
        }

        /// <summary>
        /// Returns the value for a given field within a Message.       
        /// Do not call this method for repeating or variable fields.
        /// </summary>
        /// <param name="name">Name of the field as defined in metadata.</param>
        /// <returns>The value</returns>
        public String GetField(String name)
        {
            int index = GetMetadataFieldIndex(name);            

            var field = GetMetadataField(index);
            
            if (field.Multiplicity.IsRepeating)
            {
                throw new DiffusionMessageException("Unable to get field value as it is a repeating field.");
            }

            // Repeating fields are refused above because their slot holds a list, whose ToString
            // is not a field value.
            return theFields[index].ToString();
        }

        /// <summary>
        /// Returns the absolute index value for a given field within a Message.
        /// This function can be called for any type of field.
        /// </summary>
        /// <param name="index">Index of the field as defined in the store.</param>
        /// <returns>The value</returns>
        public String GetField(int index)
        {
            if(MetaData == null)
            {
                try
                {
                    return theFields[index].ToString();
                }
                catch (Exception e)
                {
                    throw new DiffusionMessageException(string.Format("Index '{0}' out of bounds.  Exception: {1}", index, e));
                }
            }

            else
            {
                // With metadata the index counts flattened values: the elements of repeating
                // fields each take one position. For example, slots [a, [b, c], d] give index 2 ->
                // "c" and index 3 -> "d".
                int i = 0;
                foreach (var f in theFields)
                {
                    if (f is List<Object>)
                    {
                        var l = (List<Object>)f;
                        foreach (var lf in l)
                        {
                            if (i == index)
                            {
                                return lf.ToString();
                            }
                            i++;
                        }
                        continue;
                    }

                    if (i == index)
                    {
                        return f.ToString();
                    }
                    
                    i++;
                }

                throw new DiffusionMessageException("Index out of bounds.");
            }
        }

        /// <summary>
        /// Returns the value of a field within a repeating/variable structure
        /// </summary>
        /// <param name="name">
        /// Name of the repeating/variable field as defined in metadata.
        /// </param>
        /// <param name="index">
        /// Offset within the repeating/variable structure.
        /// </param>
        /// <returns>The value</returns>
        public String GetField(String name, int index)
        {
            int mIndex = GetMetadataFieldIndex(name);            

            var field = GetMetadataField(mIndex);

            Multiplicity multiplicity = field.Multiplicity;
            if(!multiplicity.IsRepeating)
            {
                throw new DiffusionMessageException("Unable to get field value with index as it is not a repeating field.");
            }

            // Only the upper bound is checked here; a negative index reaches the list indexer and
            // throws its own out-of-range exception.
            List<Object> values = (List<Object>) theFields[mIndex];
            if (index > values.Count - 1)
            {
                throw new DiffusionMessageException("Index out of bounds: " + index);
            }

            return values[index].ToString();
        }

        /// <summary>
        /// Returns the list of fields in DiffusionDataMessage.
        /// </summary>
        /// <returns>A list of the fields</returns>
        public List<String> GetFields()
        {
            var fields = new List<string>();
            foreach (var f in theFields)
            {
                if (f is List<Object>)
                {
                    // Repeating values are flattened in order, giving the same ordering that
                    // GetField(int) and the size methods count over.
                    fields.AddRange(from object listField in (List<object>)f select listField.ToString());
                }
                else
                {
                    fields.Add(f.ToString());
                }
            }

            return fields;
        }

        /// <summary>
        /// Return the value(s) of a given field within a Message.        
        /// </summary>
        /// <param name="name">Name of the field as defined in metadata.</param>
        /// <returns>A list containing the value(s)</returns>
        public List<String> GetFieldValues(String name)
        {
            int index = GetMetadataFieldIndex(name);

            var field = GetMetadataField(index);

            var fields = new List<string>();

            if (field.Multiplicity.IsRepeating)
            {
                var l = (List<object>) theFields[index];
                fields.AddRange(from currentValue in l select currentValue.ToString());
            }
            else
            {
                fields.Add(theFields[index].ToString());
            }

            return fields;
        }

        /// <summary>
        /// Returns the list of fields within a Message keeping groups of repeating fields together.
        /// </summary>
        /// <returns>A list of the field values, with repeating fields as nested lists.</returns>        
        public List<object> GetMappedFields()
        {
            List<object> list = new List<object>(theFields.Count);

            foreach (var field in theFields)
            {
                if (field is List<object>)
                {
                    // Nested lists are copied, so a caller changing the returned groups cannot
                    // change the record's own values.
                    list.Add(new List<Object>((List<Object>)field));
                }
                else
                {
                    list.Add(field);   
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the number of fields in a message.  If this object is instantiated
        /// with metadata, every value of a repeating or variable field is counted.  If not
        /// it is the number of fields that have been set.
        /// </summary>
        /// <returns>The number of fields</returns>
        public int Size()
        {
            if (MetaData == null)
            {
                return theFields.Count;
            }
            else
            {
                int size = 0;
                foreach (var f in theFields)
                {
                    if (f is List<Object>)
                    {
                        size += ((List<Object>) f).Count;
                    }
                    else
                    {
                        size++;
                    }
                }
                
                return size;
            }
        }

        /// <summary>
        /// Returns the size of a DiffusionDataMessage in bytes plus the number of separator characters (1 per field except the first).
        /// This method uses the system's default character encoding.
        /// </summary>        
        public int SizeInBytes()
        {
            // The first field adds no separator; each later field adds 1 for its separator, and
            // each field also adds 1 for a terminator. For example, fields "ab" and "c" in a
            // single-byte encoding give 3 + 1 + 2 = 6.
            int size = 0;
            bool needsDelimiter = false;
            foreach (var field in GetFields())
            {
                if (needsDelimiter)
                {
                    size++;                    
                }
                else
                {
                    needsDelimiter = true;
                }

                try
                {
                    // A field that cannot be encoded is skipped, so the total can come out lower
                    // than the real size but never higher.
                    size += System.Text.Encoding.Default.GetBytes(field).Length + 1; //strings are null delimited anyway                    
                }
                catch (Exception)
                { //ignore - worst case size under-estimated               
                }
            }

            return size;
        }

        /// <summary>
        /// Returns the size of a DiffusionDataMessage in bytes plus the number of separator characters (1 per field except the first).
        /// This method uses the supplied encoding scheme.
        /// </summary>
        /// <param name="encoding">Encoding scheme to use.</param>
        public int SizeInBytes(System.Text.Encoding encoding)
        {
            // Unlike SizeInBytes(), no per-field terminator byte is added here. For example, "ab"
            // and "c" give 2 + 1 + 1 = 4.
            int size = 0;
            bool needsDelimiter = false;
            foreach (var field in GetFields())
            {
                if (needsDelimiter)
                {
                    size++;
                }
                else
                {
                    needsDelimiter = true;
                }

                size += encoding.GetBytes(field).Length;
            }

            return size;
        }

        /// <summary>
        /// Returns the size of a DiffusionDataMessage in chars plus the number of separator characters (1 per field except the first).
        /// </summary>        
        public int SizeInChars()
        {
            // This counts UTF-16 characters plus one separator between fields. For example, "ab"
            // and "c" give 4.
            int size = 0;
            bool needsDelimiter = false;
            foreach (var field in this.GetFields())
            {
                if (needsDelimiter)
                {
                    size++;
                }
                else
                {
                    needsDelimiter = true;
                }
                
                size += field.Length;
            }

            return size;
        }  
      
        ///useful shortcut method
        private MFieldImpl GetMetadataField(int index)
        {
            try
            {
                // Any failure in the child lookup or cast is rethrown as a
                // DiffusionMessageException, so callers see only that type.
                return (MFieldImpl) MetaData.GetChild(index);
            }
            catch (Exception e)
            {
                throw new DiffusionMessageException(String.Format("Unable to get field at index '{0}', exception: {1}", index, e));
            }
        }

        private int GetMetadataFieldIndex(String name)
        {
            if(MetaData == null)
            {
                throw new DiffusionMessageException("Cannot access field by name for a record that has no metadata.");
            }

            // -1 means the name is not defined in this record's metadata.
            int index = MetaData.GetChildIndex(name);
            if (index == -1)
            {
                throw new DiffusionMessageException(
                    String.Format("No field with name of '{0}' is defined in the record data.", name));
            }

            return index;
        }

        /// <summary>
        /// Fixed: set default values
        /// Repeating: set appropriate number of defaults as datatype of field
        /// Variable: zero fields (i.e. do nothing)
        /// </summary>
        private void InitialiseToDefaults() 
        {
            foreach (var node in MetaData.ChildNodes)
            {
                IMField field = (IMField)node;
                var mp = field.Multiplicity;
                var defaultValue = field.DefaultValue;

                if (mp.IsRepeating)
                {
                    // A repeating field starts with its minimum number of defaults, so a variable
                    // field with minimum 0 starts as an empty list.
                    int repsAndDefaults = mp.Minimum;

                    var creatingList = new List<object>(repsAndDefaults);
                    for (int j = 0; j < repsAndDefaults; j++)
                    {
                        creatingList.Add(defaultValue);
                    }

                    theFields.Add(creatingList);
                }
                else
                {
                    theFields.Add(defaultValue);
                } 
            }
        }	

        /// <summary>
        /// The fields are used up in metadata order through the running cursor iNext, and each
        /// metadata field takes as many values as its multiplicity allows.
        /// </summary>
        private void InitialiseToFields(params string[] fields)
        {
            int fieldCount = fields.Length;
            int iNext = 0;

            foreach (var node in MetaData.ChildNodes)
            {
                var field = (MFieldImpl)node;

                var multiplicity = field.Multiplicity;

                var fieldValues = new List<object>();
                int requiredFields = 0;
                requiredFields += multiplicity.Minimum;
                // This compares the total count, not the count still unused, with the field's own
                // minimum; a shortfall over several fields shows up as an index error when
                // fields[iNext] is read.
                if (fieldCount < requiredFields)
                {
                    throw new DiffusionMessageException(String.Concat(fieldCount, " fields received when metadata requires ", requiredFields, "."));
                }

                if (multiplicity.IsRepeating)
                {
                    for (int j = 0; j < multiplicity.Minimum; j++)
                    {
                        try
                        {
                            fieldValues.Add(field.Parse(fields[iNext]));
                        }
                        catch (Exception)
                        {
                            throw new DiffusionMessageException(
                                "Unable to parse field " + field.Name + "(" + j + ")");
                        }
                        iNext++;
                    }

                    // A variable field takes every remaining value, so it only makes sense as the
                    // last field; anything after it gets nothing.
                    if (multiplicity.IsVariable)
                    {
                        while (iNext < fieldCount)
                        {
                            try
                            {
                                fieldValues.Add(field.Parse(fields[iNext]));
                            }
                            catch (Exception)
                            {
                                throw new DiffusionMessageException(
                                    "Unable to parse field " + field.Name + "(" + fieldValues.Count + ")");
                            }
                            iNext++;

                            if (multiplicity.HasMaximum && fieldValues.Count > multiplicity.Maximum)
                            {
                                throw new DiffusionMessageException(
                                    "Too many entries supplied for final variable field - maximum of " +
                                    multiplicity.Maximum + " permitted");
                            }
                        }
                    }

                    theFields.Add(fieldValues);
                }
                else
                {
                    // An optional single field takes a value only while input remains; otherwise
                    // its slot holds the initial default so later slots keep their positions.
                    if(!multiplicity.IsFixed)
                    {
                        if(iNext<fieldCount)
                        {
                            try
                            {
                                theFields.Add(field.Parse(fields[iNext]));
                            }
                            catch (Exception)
                            {
                                throw new DiffusionMessageException(
                                    "Unable to parse field " + field.Name);
                            }
                            iNext++;
                        }
                        else
                        {
                            theFields.Add(field.InitialDefaultValue);
                        }
                    }
                    else
                    {
                        try
                        {
                            theFields.Add(field.Parse(fields[iNext]));
                        }
                        catch (Exception)
                        {
                            throw new DiffusionMessageException(
                                "Unable to parse field " + field.Name);
                        }
                        iNext++;
                    }
                }               
            }

            // Values left over after every metadata field has been filled mean the input does not
            // match the metadata.
            if (fieldCount > iNext)
            {
                throw new DiffusionMessageException(
                    fieldCount + " fields received when metadata indicates only " + iNext);
            }
        }

        #endregion

        /// <summary>
        /// Returns the String representation of the message fields delimited with MessageUtils.fieldDelimiterDisplay. 
        /// </summary>        
        public override String ToString()
        {          
            var sb = new StringBuilder();
            var needsDelimiter = false;
            foreach (var field in GetFields())
            {
                if (needsDelimiter)
                {
                    sb.Append(MessageUtils.fieldDelimiterDisplay);
                }
                else
                {
                    needsDelimiter = true;
                }

                // An empty field is shown with the display marker rather than as blank text, so it
                // stays visible between delimiters.
                sb.Append(MessageBase.EMPTY_FIELD_STRING.Equals(field) ? MessageUtils.emptyFieldDisplay : field);
            }

            return sb.ToString();
        }
    }
}
