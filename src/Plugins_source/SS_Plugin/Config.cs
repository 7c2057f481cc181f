/*
 * Exposes one shared IniFile over config.ini in the application's startup folder, so any class can
 * read or write a setting by section and key.
 */
using System.Windows.Forms;

namespace ssplugin
{
    public static class Config
    {
        public static string ruta = Application.StartupPath + "\\config.ini";

        public static IniFile ini = new IniFile(ruta);

        public static string getKeyValue(string section, string key)
        {
            return ini.IniReadValue(section, key);
        }

        public static void writeValue(string section, string key, string value)
        {
            ini.IniWriteValue(section, key, value);
        }
    }
}
