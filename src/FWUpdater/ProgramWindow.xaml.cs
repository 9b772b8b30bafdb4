/*
 * A WPF window that runs a firmware update. At construction it reads names from Config.ini beside
 * the executable, scans for connected devices through a native CheckDeviceConnect export, writes
 * the counts to the ini's PlugIn section and fills in the localized texts. The Update button is
 * enabled only when exactly one device and exactly one receiver (old or new) are found, and
 * WM_DEVICECHANGE messages repeat that scan until an update starts. Update starts Program.update
 * on a background thread and a BackgroundWorker that paces the progress bar. The worker's progress
 * handler then shows the success or error panel from Program.uFlag, Program.bErrorFlag and
 * Program.u_result.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Security.Principal;


namespace FWUpdater
{
    /// <summary>
    /// ProgramWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ProgramWindow : Window
    {
        /// <summary>
        /// int
        /// </summary>
        int i;

        /// <summary>
        /// method
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        /// <summary>
        /// method
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto)] //INI
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// Besides writing values, this is also used with a null key, which removes a whole section
        /// from the ini file.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);


        /// <summary>
        /// LoadLibrary, GetProcAddress and FreeLibrary bind the device-check export at run time;
        /// CheckDeviceReady loads the DLL and frees it again on each scan.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Matches the native export: it takes a PID and a mode and returns a number that
        /// CheckDeviceReady adds to its running counts.
        /// </summary>
        private delegate int CheckDeviceConnectDelegate(int iPid, int iMode);
        private CheckDeviceConnectDelegate m_CheckDeviceConnect;
        /// <summary>
        /// Holds the module handle only for the length of one CheckDeviceReady call.
        /// </summary>
        private IntPtr m_hDll = IntPtr.Zero;

        /// <summary>
        /// Asks Windows to send this window WM_DEVICECHANGE messages when device interfaces of the
        /// USB device class arrive or are removed.
        /// </summary>
        internal static class UsbNotification
        {
            public const int DbtDevicearrival = 0x8000; // system detected a new device        
            public const int DbtDeviceremovecomplete = 0x8004; // device is gone      
            public const int WmDevicechange = 0x0219; // device change event      
            private const int DbtDevtypDeviceinterface = 5;
            private static readonly Guid GuidDevInterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // USB devices
            /// <summary>
            /// Static and shared, so a second registration overwrites the handle and unregistering
            /// then releases only the latest one.
            /// </summary>
            private static IntPtr notificationHandle;

            /// <summary>
            /// Registers a window to receive notifications when USB devices are plugged or unplugged.
            /// </summary>
            /// <param name="windowHandle">Handle to the window receiving notifications.</param>
            public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
            {
                // The filter asks for device-interface notifications for one interface class GUID;
                // Name is only the first character slot of the native variable-length name field.
                DevBroadcastDeviceinterface dbi = new DevBroadcastDeviceinterface
                {
                    DeviceType = DbtDevtypDeviceinterface,
                    Reserved = 0,
                    ClassGuid = GuidDevInterfaceUSBDevice,
                    Name = 0
                };

                // Size is filled in after construction because it must equal the marshaled size of
                // the struct, which Windows reads to check the filter.
                dbi.Size = Marshal.SizeOf(dbi);
                IntPtr buffer = Marshal.AllocHGlobal(dbi.Size);
                Marshal.StructureToPtr(dbi, buffer, true);

                // A flags value of 0 tells Windows the recipient is a window handle, so
                // notifications arrive as window messages handled by WndProc.
                notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            }

            /// <summary>
            /// Unregisters the window for USB device notifications
            /// </summary>
            public static void UnregisterUsbDeviceNotification()
            {
                UnregisterDeviceNotification(notificationHandle);
            }

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern IntPtr RegisterDeviceNotification(IntPtr recipient,
                                                                    IntPtr notificationFilter,
                                                                    int flags);

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern bool UnregisterDeviceNotification(IntPtr handle);

            /// <summary>
            /// Sequential layout keeps the field order and packing that the native broadcast header
            /// expects.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct DevBroadcastDeviceinterface
            {
                internal int Size;
                internal int DeviceType;
                internal int Reserved;
                internal Guid ClassGuid;
                internal short Name;
            }
        }

        /// <summary>
        /// Handlers and progress reporting are attached in Window_ContentRendered, which must run
        /// before BtnStart_Click calls RunWorkerAsync.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        private Program mProgram = new Program();
        /// <summary>
        /// Created with the window and started by BtnStart_Click; a Thread can be started only
        /// once, so one window can run one update.
        /// </summary>
        private System.Threading.Thread updateThread = new Thread(Program.update);
        /// <summary>
        /// Set by CheckDeviceReady: 0 when no device or no receiver is found, 1 for a device plus
        /// only old receivers, 2 when any new receiver is present.
        /// </summary>
        public int iResult_DeviceReady;
        
        /// <summary>
        /// These three counts are sums of the values returned by the native check; each scan stops
        /// adding once its count goes above 1.
        /// </summary>
        public int iMouse_Count;
        public int iDG_Old_Count;
        public int iDG_New_Count;

        /// <summary>
        /// Re-entry guard for CheckDeviceReady, which WndProc also checks before calling it.
        /// </summary>
        private bool bChecking = false;


        /// <summary>
        /// reg key
        /// </summary>
        private string _ACLiteRegKey = @"SOFTWARE\BRIVERIA\ArmouryCrateWeb";
        /// <summary>
        /// Value name under _ACLiteRegKey in HKLM, written as a DWORD by WriteRegACLiteFlag.
        /// </summary>
        private string _ACLiteRegName = "Mode";
        /// <summary>
        /// AC lite spec define
        /// </summary>
        private string _ACModelName = "ROG Omni Receiver";
        /// <summary>
        /// Both names are replaced in the constructor by ini values, which become empty strings
        /// when the keys are missing.
        /// </summary>
        private string _ACDeviceName = "ROG Device";

        /// <summary>
        /// reg key path
        /// </summary>
        //icon
        private string _IconFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"BRIVERIA\ArmouryDevice",@"logo.ico");
        private string _SourceIconFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\logo.ico";
        private string _SourceShortcutFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\shortcut.url";

        /// <summary>
        /// The order matters: ini names are read before the texts that use them, and the device
        /// scan runs before its counts are written back and before the Update button's state is
        /// set.
        /// </summary>
        public ProgramWindow()
        {
            InitializeComponent();
            CultureInfo culture = CultureInfo.CurrentCulture;

            UpdateProgress.Minimum = 0;
            UpdateProgress.Maximum = 100;
            string inifile;
            inifile = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Config.ini";
            System.Text.StringBuilder Ver = new System.Text.StringBuilder(256);
            GetPrivateProfileString("Device", "Version", "1.0.0.0", Ver, 256, inifile);
            System.Text.StringBuilder DisplayName = new System.Text.StringBuilder(256);
            GetPrivateProfileString("Device", "DisplayName", "", DisplayName, 256, inifile);
            _ACModelName = DisplayName.ToString();
            System.Text.StringBuilder DeviceName = new System.Text.StringBuilder(256);
            GetPrivateProfileString("Device", "DeviceName", "", DeviceName, 256, inifile);
            _ACDeviceName = DeviceName.ToString();

            // A null key removes the whole Error section from Config.ini, clearing any error
            // entries left in the file.
            WritePrivateProfileString("Error", null, null, inifile);

            // bNeedCheckPlugIn is set again here so device-change messages keep triggering rescans
            // until an update is started.
            CheckDeviceReady();
            bNeedCheckPlugIn = true;
            // The scan results are stored as decimal text in the PlugIn section of the same ini
            // file.
            WritePrivateProfileString("PlugIn", "iResult_DeviceReady", iResult_DeviceReady.ToString(), inifile);
            WritePrivateProfileString("PlugIn", "iMouse_Count", iMouse_Count.ToString(), inifile);
            WritePrivateProfileString("PlugIn", "iDG_Old_Count", iDG_Old_Count.ToString(), inifile);
            WritePrivateProfileString("PlugIn", "iDG_New_Count", iDG_New_Count.ToString(), inifile);

            try
            {
                // Strings are looked up by lower-cased culture name (for example "en-us") with the
                // English text as the key, and the {0} placeholder is then filled with the model
                // name.
                String InfoTitle = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "{0} Firmware Update");
                TxtGadgetName.Text = InfoTitle.Replace("{0}", _ACModelName);
                // This line is built by concatenation with the device name and does not go through
                // MultiLang.
                InfoBGD_Content.Text = "Install the latest firmware update for the " + _ACDeviceName + " to support ROG Omni Receiver. Please ensure to follow the instructions below:";
                InfoBGD_Content_1.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Connect only one device to this computer.");
                InfoBGD_Content_2.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Plug in only one receiver.");
                InfoBGD_Content_3.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Do not launch other device software during the update.");
                InfoBGD_Content_4.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Do not remove the device or the receiver during the update.");
                InfoBGD_Status.Text = "";
                InfoBGD_BtnClose.Content = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Cancel");
                InfoBGD_BtnStart.Content = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Update");

                // Worked examples: device 1, old 0, new 1 enables Update; device 1, old 1, new 1
                // sums to 2 receivers and disables it; device 0 disables it whatever the
                // receivers.
                if ((iDG_New_Count + iDG_Old_Count) == 1 && (iMouse_Count == 1))
                {
                    InfoBGD_BtnStart.IsEnabled = true;
                }
                else
                {
                    InfoBGD_BtnStart.IsEnabled = false;
                }

                // InfoBGD_Status was just set to an empty string, so the installing status starts
                // empty too.
                InstallingBGD_Status.Text = InfoBGD_Status.Text;
                InstallingBGD_Content.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Updating") + "...";

                SuccessBGD_Status.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Update Completed");
                SuccessBGD_Content.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Get ready for high-speed connections to multiple supported devices with only one wireless receiver.");
                SuccessBGD_BtnClose.Content = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Close");
                
                ErrorBGD_Status.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Update Failed");
                ErrorBGD_Content.Text = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "Update failed. Please try again and DO NOT Launch Armoury Crate or remove the device during update.");
                ErrorBGD_BtnClose.Content = MultiLang.getInstance().GetLanguageString(culture.Name.ToLower(), "OK");
            }
            catch (Exception ex)
            {
                // Any failure while filling the texts shows its message and ends the application.
                MessageBox.Show(ex.Message);
                System.Windows.Application.Current.Shutdown();
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The HwndSource exists only once the window has a native handle, so hooking and
            // registration wait for Loaded.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
                UsbNotification.RegisterUsbDeviceNotification(source.Handle);
            }
        }

        /// <summary>
        /// Cleared by BtnStart_Click so that plugging or unplugging during an update no longer
        /// rescans or changes the buttons.
        /// </summary>
        public bool bNeedCheckPlugIn = true;

        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // wParam is not inspected, so arrival, removal and any other device-change message all
            // trigger a full rescan.
            if (msg == UsbNotification.WmDevicechange && bNeedCheckPlugIn && (!bChecking))
            {
                try
                {
                    // The two 50 ms sleeps and the scan all run on the UI thread, blocking the
                    // window while a device change is handled.
                    Thread.Sleep(50);
                    CheckDeviceReady();
                    if ((iDG_New_Count + iDG_Old_Count) == 1 && (iMouse_Count == 1))
                    {
                        InfoBGD_BtnStart.IsEnabled = true;
                    }
                    else
                    {
                        InfoBGD_BtnStart.IsEnabled = false;
                    }   
                    Thread.Sleep(50);
                }
                catch (System.Exception)
                {
                    OutputDebugString("[FwUpdate][error] WndProc_CheckDeviceReady() ");
                }
            }
            // handled is never set, so WPF goes on processing every message as usual.
            return hwnd;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The loop uses the field i and sleeps 350 ms per step, so reaching 99 takes about 35
            // s. At 100 without uFlag, i drops to 99, is reported and climbs to 100 again, holding
            // the bar at 99 until uFlag is set. Then i becomes 100, is reported, and the loop ends
            // at 101.
            for (i = 0; i <= 100; i++)
            {
                if ((100 <= i) && (!Program.uFlag))
                {
                    i = 99;
                }
                if (Program.uFlag)
                {
                    i = 100;
                }

                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                
                Thread.Sleep(350);
                (sender as BackgroundWorker).ReportProgress(i);
            }
        }

        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressChanged runs on the UI thread, so it may touch the controls the worker
            // thread cannot.
            UpdateProgress.Value = e.ProgressPercentage;
            // An error outranks progress; checking that ErrorBGD is still hidden makes the
            // registry write and panel switch happen once, though progress keeps being reported
            // afterwards.
            if (Program.bErrorFlag)
            {
                if (ErrorBGD.Visibility == Visibility.Hidden)
                {
                    // Writes 0 to the Mode value under HKLM; this needs write access there, and a
                    // failure is only logged.
                    WriteRegACLiteFlag(0);
                    ErrorBGD.Visibility = Visibility.Visible;
                    InstallingBGD.Visibility = Visibility.Hidden;
                    SuccessBGD.Visibility = Visibility.Hidden;                
                }
            }
            else
            {

                // The final panel is chosen from Program.u_result only once the bar reaches its
                // maximum of 100.
                if (UpdateProgress.Value == UpdateProgress.Maximum)
                {
                    InstallingBGD.Visibility = Visibility.Hidden;
                    if (Program.u_result == 0)
                    {
                        SuccessBGD.Visibility = Visibility.Visible;
                    }
                    if (Program.u_result != 0)
                    {
                        ErrorBGD.Visibility = Visibility.Visible;
                    }
                }

            }
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Shows the success panel again at completion when the update reported done without an
            // error flag.
            if (Program.uFlag && (!Program.bErrorFlag))
            {
                SuccessBGD.Visibility = Visibility.Visible;
            }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // The progress bar is reset and the panels switched before the worker and update
            // thread start, so the first report lands on the installing panel.
            UpdateProgress.Value = 0;
            InstallingBGD.Visibility = Visibility.Visible;
            InfoBGD.Visibility = Visibility.Hidden;
            // Stops WndProc from rescanning while the firmware is being written.
            bNeedCheckPlugIn = false;
            worker.RunWorkerAsync();
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The update thread is aborted before the window closes.
            updateThread.Abort();
            this.Close();
        }

        private void BtnReboot_Click(object sender, RoutedEventArgs e)
        {
            updateThread.Abort();
            RebootsComputer();
            this.Close();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Reboots only after a zero result; any other result leaves this button with no
            // effect.
            if (Program.u_result == 0)
            {
                RebootsComputer();
                // Waits 2 s after launching the shutdown command before closing the window.
                Thread.Sleep(2000);
                this.Close();
            }
        }

        private void Window_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by holding the left button anywhere on it.
            this.DragMove();
        }

        private void RebootsComputer()
        {
            try
            {
                // "/r /t 0" restarts the machine immediately.
                Process.Start("shutdown", "/r /t 0");
            }
            catch (Exception ex)
            {
                // If the shutdown command cannot be started, its message is shown and the caller
                // goes on to close the window.
                MessageBox.Show(ex.Message);
            }
        }

        private void WriteRegACLiteFlag(int iValue)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it does not exist, under HKLM.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_ACLiteRegKey))
                {
                    key.SetValue(_ACLiteRegName, iValue, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (System.Exception)
            {
                // Registry failures, for example from missing rights, are only logged through
                // OutputDebugString.
                OutputDebugString("[FwUpdate][error] WriteRegACLiteFlag() ");
            }
        }
        /// <summary>
        /// Counts devices by calling the native check once per configured PID. The Check_Device,
        /// Check_Old and Check_New sections each give a Count and keys Pid_1 through Pid_Count, and
        /// each section's returned values are summed into its own counter before the counters are
        /// mapped to iResult_DeviceReady.
        /// </summary>
        public void CheckDeviceReady()
        {
            OutputDebugString("[FwUpdate]CheckDeviceReady -------------in");
            // A call made while a scan is running returns at once and leaves the counts and result
            // from the earlier scan.
            if (bChecking) return;
            bChecking = true;
            string FilePath;
            FilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // The DLL is loaded from the executable's folder on every scan and freed at the end of
            // it.
            m_hDll = LoadLibrary(FilePath + "\\CheckDeviceExist.dll");
            IntPtr zAddr = GetProcAddress(m_hDll, "CheckDeviceConnect");
            m_CheckDeviceConnect = (CheckDeviceConnectDelegate)Marshal.GetDelegateForFunctionPointer(zAddr, typeof(CheckDeviceConnectDelegate));
            string inifile;
            inifile = FilePath + "\\Config.ini";

            System.Text.StringBuilder temp1 = new System.Text.StringBuilder(256);
            System.Text.StringBuilder temp2 = new System.Text.StringBuilder(256);

            bool AllMouseConneted = false;
            bool AnyDongleConneted = false;
            bool NewDongleConneted = false;

            // Counts are reset on every scan, so they never carry over from the previous device
            // state.
            iMouse_Count = 0;
            iDG_Old_Count = 0;
            iDG_New_Count = 0;
            try
            {
                // A missing Count defaults to "0", and that section's loop then does not run.
                GetPrivateProfileString("Check_Device", "Count", "0", temp1, 256, inifile);
                int iPidCount = Int32.Parse(temp1.ToString());
                // Mode is read once from Check_Device and reused for the old and new receiver PIDs
                // as well.
                GetPrivateProfileString("Check_Device", "Mode", "0", temp1, 256, inifile);
                int iMode = Int32.Parse(temp1.ToString());
                // Each Pid_n is parsed as a decimal integer; a missing key returns "NULL", which
                // Int32.Parse rejects, jumping to the catch block.
                for (int i = 1; i <= iPidCount; i++)
                {
                    String strPidKey = "Pid_" + i;
                    GetPrivateProfileString("Check_Device", strPidKey, "NULL", temp2, 256, inifile);
                    int iPid = Int32.Parse(temp2.ToString());
                    iMouse_Count = iMouse_Count + m_CheckDeviceConnect(iPid, iMode);
                    OutputDebugString("[FwUpdate]CheckDeviceReady --------iMouse_Count : " + iMouse_Count.ToString());
                    // Worked example: if Pid_1 and Pid_2 each return 1, the count reaches 2 and
                    // the loop breaks, skipping the remaining PIDs, since any count above 1
                    // already disables Update.
                    if (iMouse_Count > 0)
                    {
                        AllMouseConneted = true;
                        if (iMouse_Count > 1)
                        {
                            break;
                        }
                    }
                }

                GetPrivateProfileString("Check_Old", "Count", "0", temp1, 256, inifile);
                iPidCount = Int32.Parse(temp1.ToString());
                for (int i = 1; i <= iPidCount; i++)
                {
                    String strPidKey = "Pid_" + i;
                    GetPrivateProfileString("Check_Old", strPidKey, "NULL", temp2, 256, inifile);
                    int iPid = Int32.Parse(temp2.ToString());
                    iDG_Old_Count = iDG_Old_Count + m_CheckDeviceConnect(iPid, iMode);
                    OutputDebugString("[FwUpdate]CheckDeviceReady --------iDG_Old_Count : " + iDG_Old_Count.ToString());
                    
                    if (iDG_Old_Count > 0)
                    {
                        // This false is overridden by the Check_New loop below whenever a new
                        // receiver is found, so a new receiver takes precedence.
                        NewDongleConneted = false;
                        AnyDongleConneted = true;
                        if (iDG_Old_Count > 1)
                        {
                            break;
                        }
                    }
                    
                }

                GetPrivateProfileString("Check_New", "Count", "0", temp1, 256, inifile);
                iPidCount = Int32.Parse(temp1.ToString());
                for (int i = 1; i <= iPidCount; i++)
                {
                    String strPidKey = "Pid_" + i;
                    GetPrivateProfileString("Check_New", strPidKey, "NULL", temp2, 256, inifile);
                    int iPid = Int32.Parse(temp2.ToString());
                    iDG_New_Count = iDG_New_Count + m_CheckDeviceConnect(iPid, iMode);
                    OutputDebugString("[FwUpdate]CheckDeviceReady --------iDG_New_Count : " + iDG_New_Count.ToString());

                    if (iDG_New_Count > 0)
                    {
                        NewDongleConneted = true;
                        AnyDongleConneted = true;
                        if (iDG_New_Count > 1)
                        {
                            break;
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // A parse or call failure shows the message and requests shutdown; execution still
                // continues below, so the result is set, the library freed and bChecking cleared.
                OutputDebugString("[FwUpdate]CheckDeviceReady --------XXXXXXXXXXXXXXXXXXXX ");
                MessageBox.Show(ex.Message);
                System.Windows.Application.Current.Shutdown();
            }

            // The mapping tests for counts above zero rather than exactly one, so two devices with
            // one old receiver still yield 1, while the Update button uses the exact counts.
            if (AllMouseConneted && AnyDongleConneted) // step 1
            {
                if (NewDongleConneted) // step 3
                {
                    iResult_DeviceReady = 2;
                }
                else // step 2
                { 
                    iResult_DeviceReady = 1;
                }
                
            }
            else // not step 1, setp 2, step 3
            {
                iResult_DeviceReady = 0;
            }
            // After this the m_CheckDeviceConnect delegate points into an unloaded module, so it
            // may only be called between the binding above and this line.
            FreeLibrary(m_hDll);
            bChecking = false;
            OutputDebugString("[FwUpdate]CheckDeviceReady =========out");
        }
    }
}
