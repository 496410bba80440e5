/*
 * Declares delegate types plus static fields of those types, shared program-wide; each field stays
 * null until a handler is assigned.
 */
using Common.Model;

namespace Common.Trans
{
    //自定义委托
    public class NormalDelegate
    {
        public delegate void ButtonType(NormalData.ActionType actionType, string action);
        public static ButtonType mybuttonType;

        public delegate int FormDelegate(string action);
        public static FormDelegate myformDelegate;

        public delegate void FormDelegate0();
        public static FormDelegate0 myformDelegate0;

        /// <summary>
        /// Only this delegate type has no matching static field.
        /// </summary>
        public delegate void CloseFormDelegate();
    }
}
