// Stand-in for the shared framework's MSLib settings reader, which cannot be had here.
using System;
using System.IO;

namespace MSLib
{
    public static class MSInfo
    {
        public static class MSInfoManager
        {
            /// <summary>
            /// The settings file, beside the program.
            /// </summary>
            private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "MSInfo.ini");

            /// <summary>
            /// The section that the ARB keys are under.
            /// </summary>
            public const string CommonSession = "Common";

            /// <summary>
            /// Reads key=value from [section] of the settings file; an empty string where the file or
            /// the key is missing.
            /// </summary>
            public static string IniReadValue(string strSection, string strKey)
            {
                if (!File.Exists(SettingsFile))
                    return "";

                string strCurrent = "";
                foreach (string strRaw in File.ReadAllLines(SettingsFile))
                {
                    string strLine = strRaw.Trim();
                    if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                    {
                        strCurrent = strLine.Substring(1, strLine.Length - 2).Trim();
                    }
                    else if (strCurrent.Equals(strSection, StringComparison.OrdinalIgnoreCase) && strLine.Contains('='))
                    {
                        string[] pair = strLine.Split('=', 2);
                        if (pair[0].Trim().Equals(strKey, StringComparison.OrdinalIgnoreCase))
                            return pair[1].Trim();
                    }
                }
                return "";
            }
        }
    }
}
