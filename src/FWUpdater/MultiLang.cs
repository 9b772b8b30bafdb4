/*
 * Looks up translated UI strings for a culture code in a per-language INI file beside the
 * executing assembly, through one shared instance from getInstance. The culture code picks both
 * the file and the section, and the original string is the key, so an untranslated string comes
 * back unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace FWUpdater
{
    public class MultiLang
    {
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int WritePrivateProfileString(
                    string section,
                    string key,
                    string val,
                    string filePath);

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
                    string section,
                    string key,
                     string def,
                     StringBuilder retVal,
                     int size,
                     string filePath);

        /// <summary>
        /// Creates the shared instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static MultiLang getInstance()
        {
            if (m_instance == null)
            {
                m_instance = new MultiLang();
            }


            return m_instance;
        }
        /// <summary>
        /// The switch is case-sensitive, and any unlisted code falls back to English, so "zh-TW"
        /// reads English.ini. For "zh-hk", the lookup reads key strOriginalString in section
        /// "Traditional Chinese" of &lt;assembly folder&gt;\MultiLang\Traditional Chinese.ini, and
        /// the result holds at most 511 characters.
        /// </summary>
        public string GetLanguageString(string strLan, string strOriginalString)
        {
            string strLan1 = "English";
            StringBuilder temp;
            switch (strLan)
            {
                case "zh-tw":
                case "zh-cht":
                case "zh-hk":
                case "zh-mo":
                    strLan1 = "Traditional Chinese";
                    temp = new StringBuilder(512);
                    GetPrivateProfileString(strLan1, strOriginalString, strOriginalString, temp, 512, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MultiLang\\" + strLan1 + ".ini");
                    break;
                case "zh-cn":
                case "zh-sg":
                case "zh-chs":
                    strLan1 = "Simplified Chinese";
                    temp = new StringBuilder(512);
                    GetPrivateProfileString(strLan1, strOriginalString, strOriginalString, temp, 512, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MultiLang\\" + strLan1 + ".ini");
                    break;
                default:
                    strLan1 = "English";
                    temp = new StringBuilder(512);
                    GetPrivateProfileString(strLan1, strOriginalString, strOriginalString, temp, 512, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MultiLang\\" + strLan1 + ".ini");
                    break;
            }
            // A missing key or file already yields the original string as the lookup default; this
            // check also returns it when the key is present with an empty value.
            if (temp.ToString().Equals(""))
            {
                return strOriginalString;
            }
            return temp.ToString();
           
        }
        private static MultiLang m_instance;
    }
    
}
