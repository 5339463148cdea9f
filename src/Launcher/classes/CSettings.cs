/*
 * Supplies two path strings: a fixed relative cache folder name and the system temporary
 * directory, which is read again on every access.
 */
using System.IO;

namespace Launcher.classes
{
    class CSettings
    {
        public static string PathCache
        {
            get
            {
                return "PathCache";
            }
        }

        public static string Temp
        {
            get
            {
                return Path.GetTempPath();
            }
        }
    }
}
