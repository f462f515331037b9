using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml;
using BraleTro;
using Xunit;

namespace Backend.Tests
{
    [Collection("Backend")]
    public class InstallerTests
    {
        private const string FailReason = "\\Installation fail reason.txt";
        private readonly string sourceDir = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));

        // As the Windows Installer runs it: parameters as its custom action data passes them (a value, then \"), Install, then Commit.
        private CustomInstaller Commit(string orgID, string organizationID)
        {
            Directory.CreateDirectory(sourceDir);
            var installer = new CustomInstaller();
            string[] parameters = { "assemblyPath=" + typeof(CustomInstaller).Assembly.Location, "SourceDir=" + sourceDir, "UILevel=2", "Startup=false", "ORGID=" + orgID, "ORGANIZATIONID=" + organizationID };
            installer.Context = new InstallContext(null, parameters.Select(p => p + "\\\"").ToArray());
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
            return installer;
        }

        private static string ConfigOrgID()
        {
            var doc = new XmlDocument();
            doc.Load(Paths.ConfigPath);
            return doc.SelectSingleNode("/configuration/appSettings/add[@key='orgID']/@value").Value;
        }

        [Fact]
        public void CommitWritesTheOrgIdIntoTheConfig()
        {
            string orgID = ConfigOrgID();
            try
            {
                Commit("org-from-orgid", "");
                Assert.Equal("org-from-orgid", ConfigOrgID());
                Commit("", "org-from-organizationid");
                Assert.Equal("org-from-organizationid", ConfigOrgID());
                Assert.False(File.Exists(sourceDir + FailReason));
            }
            finally
            {
                Commit(orgID, "");
            }
        }

        [Fact]
        public void CommitWithoutOrgIdFailsAndRollsBack()
        {
            string orgID = ConfigOrgID();
            Commit("", "");
            Assert.Equal("ORGID not passed, failing the installation." + Environment.NewLine, File.ReadAllText(sourceDir + FailReason));
            Assert.Equal(orgID, ConfigOrgID());
        }

        [Fact]
        public void UninstallRemovesTheStartupShortcut()
        {
            string shortcut = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\" + Paths.AppName + ".lnk";
            File.WriteAllText(shortcut, "");
            Assert.True(StartupManager.StartupFileExists());
            new CustomInstaller { Context = new InstallContext() }.Uninstall(new Hashtable());
            Assert.False(StartupManager.StartupFileExists());
        }
    }
}
