/*
 * Reads single values from an INI file through the Win32 GetPrivateProfileString call. The path
 * must be set with IniFile before IniReadValue is used.
 */
namespace Intel.My.Bootstrapper.UX.Models.INI
{
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    class INIFile
    {
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        public string path;	//INIFILE Name

        public void IniFile(String INIPath)
        {
            path = INIPath;
        }

        public String IniReadValue(string Section, string Key)
        {
            // Values that do not fit the 255-character buffer come back truncated, and a missing
            // section or key returns an empty string.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }

	}
}
