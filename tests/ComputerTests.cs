/*
 * Tests the registry checks and repairs of Computer against real keys under a fresh upper-case
 * GUID name. The repair tests follow one pattern: a check returns false, the same call with the
 * repair flag returns true, a second plain check returns true, and the written values are then
 * read back. Every path a test may create is recorded before use, and Dispose deletes the recorded
 * trees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace frmHCT.Tests
{
    public class ComputerTests : IDisposable
    {
        private const string Settings = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID and cannot meet
        /// another test's keys or an existing entry.
        /// </summary>
        private readonly string name = Guid.NewGuid().ToString().ToUpper();
        private readonly List<KeyValuePair<RegistryKey, string>> written = new List<KeyValuePair<RegistryKey, string>>();

        /// <summary>
        /// Records a path before anything exists there, so keys created by the code under test are
        /// removed afterwards too.
        /// </summary>
        private void Remember(RegistryKey root, string path)
        {
            written.Add(new KeyValuePair<RegistryKey, string>(root, path));
        }

        /// <summary>
        /// Records the path, then creates or opens it and returns the writable key for setting
        /// values.
        /// </summary>
        private RegistryKey Write(RegistryKey root, string path)
        {
            Remember(root, path);
            return root.CreateSubKey(path);
        }

        public void Dispose()
        {
            // Passing false lets a recorded key that was never created be skipped instead of
            // throwing.
            foreach (KeyValuePair<RegistryKey, string> key in written)
                key.Key.DeleteSubKeyTree(key.Value, false);
        }

        [Fact]
        public void TrustedSiteIsMissingThenRepairedWithHttpAndHttps()
        {
            string site = name + ".example", path = Settings + @"ZoneMap\Domains\" + site;
            Remember(Registry.CurrentUser, path);
            // Check, repair, check: the repair call reports true and the later plain check sees
            // the new key.
            Assert.False(Computer.IsRegeditTrustedsites(site));
            Assert.True(Computer.IsRegeditTrustedsites(site, true));
            Assert.True(Computer.IsRegeditTrustedsites(site));
            RegistryKey key = Registry.CurrentUser.OpenSubKey(path);
            // The zone values come back as DWORD integers, so they compare equal to the int 2.
            Assert.Equal(2, key.GetValue("http"));
            Assert.Equal(2, key.GetValue("https"));
        }

        [Fact]
        public void TrustedRangeIsMissingThenRepairedWithItsAddress()
        {
            string path = Settings + @"ZoneMap\Ranges\" + name;
            Remember(Registry.CurrentUser, path);
            // The three-argument form works on a range key and checks its address.
            Assert.False(Computer.IsRegeditTrustedsites(name, "127.0.0.1"));
            Assert.True(Computer.IsRegeditTrustedsites(name, "127.0.0.1", true));
            Assert.True(Computer.IsRegeditTrustedsites(name, "127.0.0.1"));
            RegistryKey key = Registry.CurrentUser.OpenSubKey(path);
            Assert.Equal("127.0.0.1", key.GetValue(":Range"));
            Assert.Equal(2, key.GetValue("http"));
            Assert.Equal(2, key.GetValue("https"));
        }

        [Fact]
        public void ZoneSettingIsRewrittenByTheRepairAndConfirmedByTheNextCall()
        {
            // The value starts at 0; the repair call returns false for the state it found and
            // rewrites it to 3, so the next plain check passes.
            Write(Registry.CurrentUser, Settings + @"Zones\2").SetValue("120B", 0);
            Assert.False(Computer.IsRegeditIEaxtive("120B", true));
            Assert.True(Computer.IsRegeditIEaxtive("120B"));
            Assert.Equal(3, Registry.CurrentUser.OpenSubKey(Settings + @"Zones\2").GetValue("120B"));
            Assert.False(Computer.IsRegeditIEaxtive("1201", true));
            Assert.True(Computer.IsRegeditIEaxtive("1201"));
        }

        [Fact]
        public void PreApprovedControlIsMissingThenCreated()
        {
            // The test passes the bare GUID, while the key it cleans up is the braced form under
            // PreApproved.
            Remember(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\PreApproved\{" + name + "}");
            Assert.False(Computer.IsRegeditCom(name));
            Assert.True(Computer.IsRegeditCom(name, true));
            Assert.True(Computer.IsRegeditCom(name));
        }

        [Fact]
        public void ControlStatsAreMissingThenWrittenWithTheAllowedDomains()
        {
            string stats = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\Stats\{" + name + "}";
            Remember(Registry.CurrentUser, stats);
            Assert.False(Computer.IsRegeditCOMTrustedsites(name));
            Assert.True(Computer.IsRegeditCOMTrustedsites(name, true));
            Assert.True(Computer.IsRegeditCOMTrustedsites(name));
            RegistryKey key = Registry.CurrentUser.OpenSubKey(stats + @"\iexplore");
            Assert.Equal(1, key.GetValue("Blocked"));
            Assert.Equal(1, key.GetValue("Count"));
            Assert.Equal(4, key.GetValue("Flags"));
            Assert.Equal(1, key.GetValue("Type"));
            // Time is compared as a fixed string, exactly as written.
            Assert.Equal("E0070C04001600020033003A009A01", key.GetValue("Time"));
            // Subkey names are sorted before comparing, so the order they were created in does not
            // matter.
            Assert.Equal(new[] { "203.0.113.10", "203.0.113.11", "203.0.113.12", "portal.tax-portal.example",
                "service-hotline.example", "tax-portal.example", "tax-software.example" },
                key.OpenSubKey("AllowedDomains").GetSubKeyNames().OrderBy(n => n));
        }

        [Fact]
        public void RegisteredControlAndProviderAreFoundByName()
        {
            Write(Registry.ClassesRoot, @"CLSID\{" + name + "}");
            Assert.True(Computer.CheckRegistredOcx(name));
            Assert.False(Computer.CheckRegistredOcx(""));

            // The provider path depends on process bitness: WOW6432Node in a 64-bit process, the
            // plain path otherwise.
            string providers = Environment.Is64BitProcess
                ? @"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Defaults\Provider\"
                : @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\";
            Write(Registry.LocalMachine, providers + "test csp " + name.ToLower());
            Assert.True(Computer.IsRegeditCSPname("test csp " + name.ToLower()));
            // A different prefix with the same suffix must not match, so a match on part of the
            // name is not enough.
            Assert.False(Computer.IsRegeditCSPname("other csp " + name.ToLower()));
        }

        [Fact]
        public void RegsvrSucceedsOnlyForAnExistingFile()
        {
            // The file of the assembly holding Computer surely exists; a missing path or an empty
            // string must give false.
            string file = typeof(Computer).Assembly.Location;
            Assert.True(Computer.Register(file));
            Assert.True(Computer.UnRegister(file));
            Assert.False(Computer.Register(file + ".missing"));
            Assert.False(Computer.UnRegister(file + ".missing"));
            Assert.False(Computer.Register(""));
        }

        [Fact]
        public void SystemFolderComesFromSystemRoot()
        {
            // With SystemRoot at C:\Windows the expected folder is C:\Windows\SysWOW64.
            Environment.SetEnvironmentVariable("SystemRoot", @"C:\Windows");
            Assert.Equal(@"C:\Windows\SysWOW64", Computer.GetSysFilePath());
        }

        [Fact]
        public void IEVersionPrefersSvcVersionThenVersion()
        {
            RegistryKey ie = Write(Registry.LocalMachine, @"SOFTWARE\Microsoft\Internet Explorer");
            ie.SetValue("Version", "9.11.19041.0");
            ie.SetValue("svcVersion", "11.1.19041.0");
            // svcVersion wins while present; once it is deleted, Version is used.
            Assert.Equal("11.1.19041.0", Computer.IEversion());
            ie.DeleteValue("svcVersion");
            Assert.Equal("9.11.19041.0", Computer.IEversion());
        }

        [Fact]
        public void ComputerNameAndCpuLoadAreRead()
        {
            Environment.SetEnvironmentVariable("ComputerName", "TAX-PC-01");
            Assert.Equal("TAX-PC-01", Computer.Instance().GetComputerName());
            // CPU load is a percentage, so only its range is checked.
            Assert.InRange((float)Computer.getCPUCounter(), 0f, 100f);
        }
    }
}
