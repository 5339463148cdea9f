/*
 * Nests the log callback delegate type, whose level defaults to Message.
 */
using Cls.Enums;
using System.Text.Json.Serialization;

namespace Cls
{
    public interface LoggedObject
    {
        public delegate void NewLogDelegate(string message, ELogType type = ELogType.Message);
    }
}
