/*
 * Shows a WPF dialog and, through update, runs a numbered list of packages described in Config.ini
 * beside the entry assembly. For each package, update reads its folder, file name and arguments,
 * starts it as a child process, waits for it to exit, and treats exit codes 1 to 14 as failure.
 * Results go to shared static fields and to an [Error] section written back into Config.ini.
 * Because update reads pWindow, it must run only after Main has created the window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using System.Windows;
using System.Diagnostics;


namespace FWUpdater
{
    class Program
    {

        private static string szCurrentPath;
        public static bool cFlag = false;
        public static bool uFlag = false;
        public static int c_result = 0;
        /// <summary>
        /// Main sets this to -1, and update sets it to 0 only when the last package run did not
        /// fail or when no package ran.
        /// </summary>
        public static int u_result;
        public static ProgramWindow pWindow = null;
        public static Process m_Process = null;
        /// <summary>
        /// Set by update when it stops after a failed run or catches an exception.
        /// </summary>
        public static bool bErrorFlag = false;

        [DllImport("FbkGo.dll", CharSet = CharSet.Unicode)]
        private static extern bool WriteFeedbackFile(string szFbkString, string szModuleName, string szOutputPath);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        [STAThread]
        static void Main(string[] args)
        {

            cFlag = false;
            uFlag = false;
            u_result = -1;
            // Creates the WPF Application object before the window is built; Main returns once the
            // modal dialog closes.
            new Application();
            pWindow = new ProgramWindow();
            pWindow.ShowDialog();
        }
        public static void update() {
            OutputDebugString("[FwUpdate] Start=======\n");
            szCurrentPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string strPath = szCurrentPath + "\\Config.ini";
            string strAppPath;
            bool RetryFlag = false;
            OutputDebugString("[FwUpdate] Config file = " + strPath);
            StringBuilder consoleFlag = new StringBuilder(256);
            StringBuilder temp_strInstallFilePath = new StringBuilder(256);
            StringBuilder temp_strInstallFileName = new StringBuilder(256);
            StringBuilder temp_strParam = new StringBuilder(256);
            // A missing ShowConsole or Count defaults to "0", which means hidden windows and no
            // packages. Both parses come before the try below, so a non-numeric value throws out
            // of update without setting either flag.
            GetPrivateProfileString("Device", "ShowConsole", "0", consoleFlag, 256, strPath);
            int iShowConsole = int.Parse(consoleFlag.ToString());
            GetPrivateProfileString("Package", "Count", "0", consoleFlag, 256, strPath);
            int PACKAGE_COUNT = int.Parse(consoleFlag.ToString());
            // All packages share this budget rather than each getting their own: four failed runs
            // in total end the loop.
            int Retry = 4;
            try
            {
                int start_i = 1;
                // A readiness result of 2 skips package 1.
                if (pWindow.iResult_DeviceReady == 2)
                {
                    start_i = 2;
                }
                // The index advances only after a run that does not fail.
                for (int i = start_i; i <= PACKAGE_COUNT && Retry > 0; ) {
                    string ItemPath = "Item_Path" + i.ToString();
                    string ItemName = "Item_Name" + i.ToString();
                    string ItemParam = "Item_Param" + i.ToString();
                    GetPrivateProfileString("Package", ItemPath, "NULL", temp_strInstallFilePath, 256, strPath);
                    GetPrivateProfileString("Package", ItemName, "NULL", temp_strInstallFileName, 256, strPath);
                    GetPrivateProfileString("Package", ItemParam, "", temp_strParam, 256, strPath);
                    OutputDebugString("[FwUpdate] Install file (" + ItemPath + ") = " + temp_strInstallFilePath.ToString());
                    OutputDebugString("[FwUpdate] Install file (" + ItemName + ") = " + temp_strInstallFileName.ToString());
                    OutputDebugString("[FwUpdate] Install file (" + ItemParam + ") = " + temp_strParam.ToString());
                    // Item_Path is taken relative to the exe folder, for the file name and the
                    // working directory alike.
                    strAppPath = szCurrentPath + "\\" + temp_strInstallFilePath.ToString() + "\\" + temp_strInstallFileName.ToString();
                    OutputDebugString("[FwUpdate] Install file (" + i + ") = " + strAppPath);
                    if (System.IO.Directory.Exists(szCurrentPath))
                    {
                        m_Process = new Process();
                        m_Process.StartInfo.WorkingDirectory = szCurrentPath + "\\" + temp_strInstallFilePath.ToString();
                        m_Process.StartInfo.FileName = strAppPath;
                        m_Process.StartInfo.Arguments = temp_strParam.ToString();
                        if (iShowConsole == 0)
                             m_Process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        else 
                             m_Process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                        m_Process.Start();
                        // Blocks until the child exits, so packages run one after another.
                        m_Process.WaitForExit();
                         int result = m_Process.ExitCode;
                        m_Process.Dispose();
                        // Only exit codes 1 to 14 count as failure, so 0, negative codes and codes
                        // above 14 all advance. For example, if package 2 exits with 5, Error/2=5
                        // is written, Retry drops from 4 to 3, and package 2 runs again.
                        if (result > 0 && result <= 14)
                        {
                            OutputDebugString("[FwUpdate][Error] idx:" + i.ToString() + " code:" + result.ToString() + "retry:" + Retry.ToString() + "\n");
                            // The key is the index of the failed package, and a later failure of
                            // the same index overwrites it.
                            WritePrivateProfileString("Error", i.ToString(), result.ToString(), strPath);
                            // After package 1 fails, the device state is read again: a result of 2
                            // moves on to package 2, and anything else retries package 1.
                            if(i==1)
                             {
                                pWindow.CheckDeviceReady();
                                if(pWindow.iResult_DeviceReady == 2)
                                {
                                    i = 2;
                                } else {
                                    i = 1;
                                }
                            }
                            Retry--;
                            RetryFlag = true;
                        }
                        else { 
                            RetryFlag = false; 
                            i++;
                        }
                    }
                }
            // RetryFlag reflects only the last run, so failures followed by a success still end in
            // this success branch.
            if (RetryFlag)
            {
                bErrorFlag = true;
                OutputDebugString("[FwUpdate][Error]!!!!!!!!!!!end\n");
            }
            else
            {
                u_result = 0;
                uFlag = true;
                OutputDebugString("[FwUpdate] =======end\n");
            }
          
            }
            catch (Exception)
            {
                // Any exception in the loop, such as a package file that cannot be started, marks
                // the run finished and failed, and u_result keeps its value.
                uFlag = true;
                bErrorFlag = true;
            }
        }

    }
}
