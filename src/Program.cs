/*
 * Reads the SQL Server instance names from the local machine registry. It checks the native key
 * first and then the Wow6432Node view. Each name goes to one text file, and a name=SQLPath line
 * goes to a second file under an "[SQLExePath]" header. Main opens both shared static writers
 * before any registry lookup and closes them in finally, so WriteToFile may only run between those
 * two points.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SqlInstance
{
    static class Program
    {
        private static TextWriter ListWriter;
        private static TextWriter ExePathWriter;

        [STAThread]
        static void Main(string[] xParam)
        {
            string lSrvList = "SrvList.fgd";
            string lSrvExePath = "SrvExePath.fgd";

            // Optional arguments replace the default file names. Either file name is then placed
            // in the startup folder.
            if (0 < xParam.Length) lSrvList = xParam[0];

            if (1 < xParam.Length) lSrvExePath = xParam[1];

            lSrvList = System.Windows.Forms.Application.StartupPath + @"\" + lSrvList;
            lSrvExePath = System.Windows.Forms.Application.StartupPath + @"\" + lSrvExePath;

            // CreateText truncates an existing file, so each run rewrites both lists from scratch.
            ListWriter = System.IO.File.CreateText(lSrvList);
            ExePathWriter = System.IO.File.CreateText(lSrvExePath);

            try
            {
                ExePathWriter.WriteLine("[SQLExePath]");

                string lRegKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";

                string[] lSqlInst = GetInstanceName(lRegKey + InstanceNameKey);

                WriteToFile(lRegKey, lSqlInst);

                lRegKey = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\";

                lSqlInst = GetInstanceName(lRegKey + InstanceNameKey);

                WriteToFile(lRegKey, lSqlInst);
            }
            finally
            {
                ListWriter.Close();
                ExePathWriter.Close();
            }

        }

        private static void WriteToFile(string xRegKey, string[] xInstanceName)
        {
            if (xInstanceName != null)
            {
                foreach (string lInstance in xInstanceName)
                {
                    #region save Sql instance names

                    ListWriter.WriteLine(lInstance);

                    #endregion

                    #region save Sql exe file path

                    string lKey = xRegKey + InstanceNameKey;

                    // The value stored under the instance name names the subkey that holds Setup.
                    // Concatenating with "" turns a missing value into an empty string, not null.
                    string lFolderKey = "" + Microsoft.Win32.Registry.LocalMachine.OpenSubKey(lKey).GetValue(lInstance);

                    lKey = xRegKey + lFolderKey + @"\Setup";

                    // A missing Setup key, as a partial uninstall leaves, gives an empty path too.
                    string lPath = "" + Microsoft.Win32.Registry.LocalMachine.OpenSubKey(lKey)?.GetValue("SQLPath");

                    
                    ExePathWriter.WriteLine(lInstance + "=" + lPath);
                  

                    #endregion
                }
            }
        }

        private static string[] GetInstanceName(string xKey)
        {
            string[] lInstanceNames = null;

            RegistryKey lSqlInstance = Registry.LocalMachine.OpenSubKey(xKey, false);

            // Returns null when the key is absent or has no values, and WriteToFile then writes
            // nothing for that root.
            if (lSqlInstance != null && 0 < lSqlInstance.ValueCount)
            {
                lInstanceNames = lSqlInstance.GetValueNames();
            }

            return lInstanceNames;
        }

        #region constant values

        /// <summary>
        /// Appended to both the native and the Wow6432Node roots.
        /// </summary>
        private static string InstanceNameKey = @"Instance Names\SQL";

        #endregion
    }
}
