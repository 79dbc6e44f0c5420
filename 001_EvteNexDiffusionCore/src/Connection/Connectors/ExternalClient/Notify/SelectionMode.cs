/*
 * Defines four selection modes as class-based enum instances, each linking a nested enum value to
 * a one-letter code: A for add, R for replace, D for remove and X for clear.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify

{
    #region Using Directives

    using EvteNex.DiffusionCore.ExtensionMethods;

    #endregion

    public class SelectionMode : AdvancedEnum<SelectionMode>
    {
        public enum Mode
        {
            ADD,
            REPLACE,
            REMOVE,
            CLEAR
        }

        public static readonly SelectionMode Add = new SelectionMode(Mode.ADD, "A");
        public static readonly SelectionMode Replace = new SelectionMode(Mode.REPLACE, "R");
        public static readonly SelectionMode Remove = new SelectionMode(Mode.REMOVE, "D");
        public static readonly SelectionMode Clear = new SelectionMode(Mode.CLEAR, "X");

        /// <summary>
        /// Private, so these four fields are the only instances.
        /// </summary>
        private SelectionMode(Mode selectionMode, string code)
        {
            InternalEnum = selectionMode;
            Code = code;
        }

        public string Code { get; set; }
    }
}
