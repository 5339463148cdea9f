/*
 * Shared enumerations for button visual states, main and product panel selection, combinable user
 * groups, log levels, and negative numeric error codes.
 */
using System;

namespace Cls.Enums
{
    public enum BState
    {
        Base,
        Down,
        Hover
    }

    public enum ECodeErrors
    {
        NegativeIfOperatorCheck = -40001
    }

    public enum EMainPanels
    {
        Welcome,
        Settings,
        CheatInfo,
        SysInfo,
    }

    public enum ProductPanel
    {
        None,
        Buy,
        Download
    }

    /// <summary>
    /// Values are powers of two so groups combine, e.g. Developer | Tester is 5.
    /// </summary>
    [Flags]
    public enum UserGroup
    {
        None = 0,
        Developer = 1,
        Admin = 2,
        Tester = 4
    }

    public enum ERequestErrors
    {
        Exception = -4001, //исключение
        ErrorParse = -4002, //Ошибка при десериализации
        ConvertedObjectIsNull = -4003, //неправильное подключение
        ServerApiError = -4004, //серверная ошибка
        SelectedObjectIsNull = -4005, //Выбранный объект равен null
        ErrorFromAnotherFunction = -4006,
        /// <summary>
        /// Unlike the run from -4001 to -4006 above, this one is -4000.
        /// </summary>
        FailLoadBytesFromUrl = -4000 //Ошибка при загрузке байт иконки игры
    }

    public enum ELogType
    {
        Message,
        Warning,
        Error,
        Trace,
    }
}
