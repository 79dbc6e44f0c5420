namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// Defines the basic types of <see cref="IMField"/> instances that can be defined.
    /// </summary>
    public enum MDataType
    {
        /// <summary>
        /// Defines a field that will hold string based values.
        /// </summary>
        String =  0,
        /// <summary>
        /// Defines a field that will integer values.
        /// </summary>
        IntegerString = 1,
        /// <summary>
        /// Defines a field that will hold decimal values.
        /// </summary>
        DecimalString = 2,
        /// <summary>
        /// Defines a field that will hold values of <see cref="CustomFieldHandlerImpl"/> type.
        /// </summary>
        CustomString = 3,
        /// <summary>
        /// Defines an unset field.
        /// </summary>
        None  = 4
    }
}
