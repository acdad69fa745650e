/*
 * Static helpers that inspect and optionally repair Windows registry settings for COM controls,
 * trusted sites, Internet zone values and cryptographic providers, and that report system facts
 * such as the system folder, process bitness, CPU load and OS and browser versions. Each registry
 * check opens a key under CurrentUser, LocalMachine or ClassesRoot and returns true when the key
 * or value is already present. When isRepair is set, the check instead creates the key and writes
 * fixed values. Register and UnRegister run regsvr32 silently and count exit code 0 as success.
 * Only GetComputerName needs an instance, which Instance creates lazily and then shares.
 */
using System;
using System.Text;
using System.Security;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace frmHCT
{
    /// <summary>
    /// 电子设备类
    /// </summary>
    public class Computer
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first call.
        /// </summary>
        private static Computer _instance = null;

        /// <summary>
        /// 获取特殊文件的路径（此方法不能在Web服务中使用）
        /// </summary>
        /// <param name="hwndOwner"></param>
        /// <param name="lpszPath"></param>
        /// <param name="nFolder"></param>
        /// <param name="fCreate"></param>
        /// <returns></returns>
        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out]StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// Returns the same object on every call after the first, which creates it.
        /// </summary>
        public static Computer Instance()
        {
            if (_instance == null)
            {
                _instance = new Computer();
            }
            return _instance;
        }

        public Computer()
        {
        }

        /// <summary>
        /// 检查ocx控件是否已经注册 clsid初始为"746948FB-F3BF-4040-8FCF-89A982BC61EB"
        /// </summary>
        /// <param name="clsid"></param>
        /// <returns></returns>
        public static bool CheckRegistredOcx(string clsid)
        {
            // Null or empty ids return false before any key path is built or registry lookup
            // happens.
            if (string.IsNullOrEmpty(clsid))
                return false;
            bool result = false;
            // The doubled braces are format escapes, so an id abc yields the path CLSID\{abc}
            // under HKEY_CLASSES_ROOT.
            string key = string.Format(@"CLSID\{{{0}}}", clsid);
            // Only the existence of the key is tested; nothing inside it is read.
            if (Registry.ClassesRoot.OpenSubKey(key) != null)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 返回系统文件的目录('C:\Windows\SysWOW64')
        /// </summary>
        /// <returns></returns>
        public static string GetSysFilePath()
        {
            // The native call gets 260 characters of capacity and fills the builder with the
            // folder path.
            StringBuilder sb = new StringBuilder(260);
            // The SystemX86 enum value is passed as the folder number, and the path is taken only
            // from the builder the call fills.
            SHGetSpecialFolderPath(IntPtr.Zero, sb, (int)Environment.SpecialFolder.SystemX86, false);
            return sb.ToString();
        }

        /// <summary>
        /// 32位操作系统或64位的操作系统由程序编译模式决定
        /// </summary>
        /// <returns></returns>
        public static bool IsSys64bit()
        {
            // Reports the bitness of the running process from its pointer size: 8 bytes means
            // 64-bit, anything else 32-bit.
            if (IntPtr.Size == 8)
                return true; //程序以64位方式编译
            else
                return false; //程序以32位方式编译
        }

        /// <summary>
        /// Checks whether HKCU ZoneMap\Domains has a subkey named strkey. If it is absent and
        /// isRepair is set, creates it and stores 2 under both http and https. Returns true when
        /// the subkey existed or was created, false otherwise.
        /// </summary>
        public static bool IsRegeditTrustedsites(string strkey, bool isRepair = false)
        {
            bool res = false;
            RegistryKey reg = Registry.CurrentUser;
            string strpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\";
            // strkey is appended unchanged, so a backslash inside it names a nested subkey.
            strpath += strkey;
            RegistryKey keytrusted = reg.OpenSubKey(strpath);
            if(keytrusted == null) {
                if (isRepair) {
                    // CreateSubKey returns a writable key, which the SetValue calls below need;
                    // the key from OpenSubKey is read-only.
                    keytrusted = reg.CreateSubKey(strpath);
                    if (keytrusted == null) {
                        res = false;
                    } else {
                        keytrusted.SetValue("http", 2);
                        keytrusted.SetValue("https", 2);
                        res = true;
                    }
                } else {
                    res = false;
                }
            } else {
                // An existing subkey counts as registered without its http or https values being
                // checked.
                res = true;
            }
            // Closes whichever key was opened or created on the path taken above.
            if (keytrusted != null)
                keytrusted.Close();
            reg.Close();

            return res;
        }

        /// <summary>
        /// Follows the same flow as the domain overload but under ZoneMap\Ranges. The repair also
        /// stores strIp under the :Range value name.
        /// </summary>
        public static bool IsRegeditTrustedsites(string strkey, string strIp, bool isRepair = false)
        {
            bool res = false;
            RegistryKey reg = Registry.CurrentUser;
            string strpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\";
            strpath += strkey;
            RegistryKey keytrusted = reg.OpenSubKey(strpath);
            if(keytrusted == null) {
                if (isRepair) {
                    keytrusted = reg.CreateSubKey(strpath);
                    if (keytrusted == null) {
                        res = false;
                    } else {
                        keytrusted.SetValue(":Range", strIp);
                        keytrusted.SetValue("http", 2);
                        keytrusted.SetValue("https", 2);
                        res = true;
                    }
                } else {
                    res = false;
                }
            } else {
                // An existing range subkey counts as present even if its :Range differs from
                // strIp.
                res = true;
            }
            if (keytrusted != null)
                keytrusted.Close();
            reg.Close();

            return res;
        }

        /// <summary>
        /// Reads value strkey from Internet Settings\Zones\2 and compares it with an expected
        /// number: 3 when strkey is 120B, otherwise 0. The key is opened writable only when
        /// isRepair is set, so a mismatch can be overwritten with the expected number. After such a
        /// repair the method still returns false, so true shows up only on a later call.
        /// </summary>
        public static bool IsRegeditIEaxtive(string strkey, bool isRepair = false)
        {
            RegistryKey reg = Registry.CurrentUser;
            string strpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2";
            RegistryKey keytrusted = reg.OpenSubKey(strpath, isRepair);
            if (keytrusted == null)
                return false;

            // A missing value reads as -1, which matches no expected setting.
            int value = (int)keytrusted.GetValue(strkey, -1);
            bool res = false;
            int valueReg = 0;
            // Example: strkey 120B with a stored 3 returns true, while strkey 1001 with a stored 3
            // returns false and, on repair, is set to 0.
            if (strkey == "120B")
                valueReg = 3;
            if (value == valueReg) {
                res = true; 
            } else if (isRepair) {
                keytrusted.SetValue(strkey, valueReg);
            }
                
            keytrusted.Close();
            reg.Close();

            return res;
        }

        /// <summary>
        /// Looks for a provider subkey whose name equals strCSPname under HKLM
        /// Cryptography\Defaults\Provider.
        /// </summary>
        public static bool IsRegeditCSPname(string strCSPname)
        {
            RegistryKey reg = Registry.LocalMachine;
            // The WOW6432Node branch is chosen whenever the process is 64-bit, because IsSys64bit
            // reflects process bitness, not the operating system.
            String strpath = @"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Defaults\Provider";
            if (IsSys64bit()==false)
               strpath = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider";

            RegistryKey keyProvider = reg.OpenSubKey(strpath);
            if (keyProvider == null)
                return false;

            string[] strSubList = keyProvider.GetSubKeyNames();
            foreach (string stemp in strSubList)
            {
                // The comparison is ordinal and case-sensitive, so a differently cased name is not
                // found; both keys are closed before the early return.
                if (stemp == strCSPname)
                {
                    keyProvider.Close();
                    reg.Close();
                    return true; 
                }
            }
            keyProvider.Close();
            reg.Close();

            return false;
        }

        //[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\PreApproved\{746948FB-F3BF-4040-8FCF-89A982BC61EB}]
        public static bool IsRegeditCom(string strComname, bool isRepair = false)
        {
            // res starts true so an existing key needs no branch; only the missing-key paths
            // change it.
            bool res = true;
            RegistryKey reg = Registry.LocalMachine;
            String strpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\PreApproved\";
            strpath = strpath + "{" + strComname +"}";

            RegistryKey keytrusted = reg.OpenSubKey(strpath);
            if (keytrusted == null) {
                if (isRepair)
                {
                    keytrusted = reg.CreateSubKey(strpath);
                    if (keytrusted == null)
                        res = false;
                    else
                        res = true;
                }
                else
                    res = false;
            }
            if (keytrusted != null)
                keytrusted.Close();
            reg.Close();

            return res;
        }

        //[HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\Stats\{746948FB-F3BF-4040-8FCF-89A982BC61EB}\iexplore]
        public static bool IsRegeditCOMTrustedsites(string strComname, bool isRepair = false)
        {
            bool res = false;
            RegistryKey reg = Registry.CurrentUser;
            String strpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\Stats\";
            strpath = strpath + "{" + strComname + "}\\iexplore";
            RegistryKey keytrusted = reg.OpenSubKey(strpath);
            if (keytrusted == null) {
                if (isRepair) {
                    keytrusted = reg.CreateSubKey(strpath);
                    if (keytrusted == null)
                        res = false;
                    else {
                        keytrusted.SetValue("Blocked", 1);
                        keytrusted.SetValue("Count", 1);
                        keytrusted.SetValue("Flags", 4);
                        keytrusted.SetValue("Type", 1);
                        keytrusted.SetValue("Time", "E0070C04001600020033003A009A01");
                        // strpath now points at AllowedDomains, and each host below becomes an
                        // empty child key that is closed as soon as it is created.
                        strpath = strpath + "\\AllowedDomains";
                        reg.CreateSubKey(strpath).Close();
                        reg.CreateSubKey(strpath + "\\203.0.113.10").Close();
                        reg.CreateSubKey(strpath + "\\203.0.113.11").Close();
                        reg.CreateSubKey(strpath + "\\203.0.113.12").Close();
                        reg.CreateSubKey(strpath + "\\tax-portal.example").Close();
                        reg.CreateSubKey(strpath + "\\portal.tax-portal.example").Close();
                        reg.CreateSubKey(strpath + "\\service-hotline.example").Close();
                        reg.CreateSubKey(strpath + "\\tax-software.example").Close();
                        res = true;
                    }
                } else {
                    res = false;
                }
            } else {
                // An existing iexplore key counts as present; its values and AllowedDomains
                // entries are not checked.
                res = true;
            }
            if (keytrusted != null)
                keytrusted.Close();
            reg.Close();

            return res;
        }

        //[HKEY_CLASSES_ROOT\CLSID\{746948FB-F3BF-4040-8FCF-89A982BC61EB}]
        public static bool Register(string file)
        {
            if (string.IsNullOrEmpty(file))
                return false;

            bool res = false;

            // Wrapping the path in double quotes keeps a path with spaces as one argument.
            string path = '"' + file + '"';

            Process process = null;
            // A failed start, such as regsvr32 not being found, raises a SystemException that is
            // caught here, leaving the result false.
            try {
                process = Process.Start("regsvr32", path + " /s");
                if (process != null)
                    process.WaitForExit();
                // HasExited is true after WaitForExit returns, so in practice success depends on
                // exit code 0.
                if (process != null && process.HasExited && process.ExitCode == 0) {
                    res = true;
                }
                if (process != null)
                    process.Close();
            }
            catch (SystemException) {}

            return res;
        }

        /// <summary>
        /// 解除注册文件Dll或OCX
        /// </summary>
        /// <param name="file">完整路径</param>
        /// <returns>成功返回 true</returns>
        public static bool UnRegister(string file)
        {
            // Unlike Register, there is no empty-path check, and every exception is caught rather
            // than only SystemException.
            bool res = false;

            string path = '"' + file + '"';

            try {
                // /u unregisters instead of registering, and /s suppresses regsvr32 dialogs.
                Process process = Process.Start("regsvr32", path + " /s /u");
                if (process != null)
                    process.WaitForExit();
                if (process != null && process.HasExited && process.ExitCode == 0) {
                    res = true;
                }
                if (process != null)
                    process.Close();
            }
            catch {}

            return res;
        }

        //获取CPU的占有率
        public static object getCPUCounter() {
            // Returns total processor use as a percentage boxed in an object; the caller is
            // blocked for about one second.
            var cpuCounter = new PerformanceCounter {
                CategoryName = "Processor",
                CounterName = "% Processor Time",
                InstanceName = "_Total"
            };
            // A rate counter's first NextValue returns 0, so one sample is taken, one second
            // passes, and the second sample gives the average use over that second.
            cpuCounter.NextValue();
            System.Threading.Thread.Sleep(1000);
            float value = cpuCounter.NextValue();
            cpuCounter.Close();
            return value;
        }

        //获取操作系统的版本
        public static string OSversion() {
            // Maps Major.Minor to a name, so 6.1 gives Win 7; any pair not listed, such as 6.4,
            // yields 未知.
            Version ver = Environment.OSVersion.Version;
            string osVersion = "";
            if (ver.Major == 5 && ver.Minor == 1) { osVersion = "Win XP"; }
            else if (ver.Major == 5 && ver.Minor == 0) { osVersion = "Win 2000"; }
            else if (ver.Major == 5 && ver.Minor == 2) { osVersion = "Win XP  64-Bit Edition"; }
            else if (ver.Major == 6 && ver.Minor == 0) { osVersion = "Win Vista"; }
            else if (ver.Major == 6 && ver.Minor == 1) { osVersion = "Win 7"; }
            else if (ver.Major == 6 && ver.Minor == 2) { osVersion = "Win 8"; }
            else if (ver.Major == 6 && ver.Minor == 3) { osVersion = "Win 8.1"; }
            else if (ver.Major == 10 && ver.Minor == 0) { osVersion = "Win 10"; }
            else { osVersion = "未知"; }
            return osVersion;
        }

        //获取IE内核的版本
        public static string IEversion() {
            string iEversion = "";
            RegistryKey reg = Registry.LocalMachine;
            reg = reg.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer");
            // svcVersion is preferred, and Version is read only when svcVersion is absent or
            // empty; null is returned if both are missing.
            iEversion = (string)reg.GetValue("svcVersion");
            if (string.IsNullOrEmpty(iEversion)) {
                iEversion = (string)reg.GetValue("Version");
            }
            reg.Close();
            return iEversion;
        }

        //得到本机计算机名。
        public string GetComputerName()
        {
            try
            {
                // Reads the ComputerName environment variable, giving null if it is unset and
                // unknow only if reading throws.
                return Environment.GetEnvironmentVariable("ComputerName");
            }
            catch
            {
                return "unknow";
            }
        }
    }
}
