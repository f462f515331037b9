/*
 * Runs when an install commits. It sets or removes the auto-start shortcut and writes the
 * organization id into the orgID entry of the app's config file. On uninstall it removes the
 * shortcut. Commit applies the startup choice first. Then it clears an old failure note, reads
 * ORGID or falls back to ORGANIZATIONID, and saves the value. A missing id, or any exception after
 * the startup step, appends a reason to a text file in the source directory and calls Rollback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

namespace BraleTro
{
    [ExcludeFromCodeCoverage]
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        private const string OrgidNotFoundMessage = "ORGID not passed, failing the installation.";
        private const string FailReasonFileName = "\\Installation fail reason.txt";

        private IContainer components = null;

        public CustomInstaller()
            : base()
        {
            InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string sourceDir = CleanupParameter(Context.Parameters["SourceDir"]);
            // FixStartup runs outside the try, so its exceptions leave Commit without writing a
            // failure note or rolling back.
            FixStartup();

            try
            {
                // Removes the note left by an earlier failed attempt, so a successful install
                // leaves none behind.
                File.Delete(sourceDir + FailReasonFileName);

                //Paste OrgID to config
                int UILevel = int.Parse(CleanupParameter(Context.Parameters["UILevel"]));
                string orgID = CleanupParameter(Context.Parameters["ORGID"]);
                if (orgID == string.Empty)
                {
                    // ORGANIZATIONID is read only when ORGID cleans up to an empty string.
                    orgID = CleanupParameter(Context.Parameters["ORGANIZATIONID"]);
                }

                //fail install if ORGID is empty
                if (orgID == string.Empty)
                {
                    // The dialog shows only for UI levels above 3; quieter installs get only the
                    // note in the file.
                    if (UILevel > 3)
                        MessageBox.Show(OrgidNotFoundMessage, "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                    File.AppendAllText(sourceDir + FailReasonFileName, OrgidNotFoundMessage + Environment.NewLine);
                    Rollback(savedState);
                    // Returns right after the rollback, so the config file is never edited without
                    // an organization id.
                    return;
                }

                //get config filepath
                var configPath = Paths.ConfigPath;
                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);
                XmlElement node = (XmlElement)doc.SelectSingleNode(@"/configuration/appSettings/add[@key='orgID']");
                // If the config has no orgID entry, the file is left as it is and no error is
                // raised.
                if (node != null && !string.IsNullOrWhiteSpace(orgID))
                {
                    node.SetAttribute("value", orgID);
                    doc.Save(configPath);
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(sourceDir + FailReasonFileName, ex.Message + Environment.NewLine);
                Rollback(savedState);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            StartupManager.RemoveFromStartup();
        }

        private string CleanupParameter(string parameter)
        {
            // Drops the last two characters, then every double quote. For example, the five
            // characters quote, 1, quote, x, y become just 1. A value shorter than two characters
            // makes Remove throw.
            return parameter.Remove(parameter.Length - 2).Replace("\"", string.Empty);
        }

        private void FixStartup()
        {
            var assemblyPath = CleanupParameter(Context.Parameters["assemblyPath"]);
            var path = Path.GetDirectoryName(assemblyPath);

            // An explicit Startup value of true or false wins. Only when it is neither does a
            // StartupUI of 1 add the shortcut; any other value removes it. ToLower makes the
            // checks ignore case, so TRUE matches.
            if (CleanupParameter(Context.Parameters["Startup"]).ToLower().Equals("true"))
            {
                StartupManager.AddToStartup(path);
            }
            else if (CleanupParameter(Context.Parameters["Startup"]).ToLower().Equals("false"))
            {
                StartupManager.RemoveFromStartup();
            }
            else if (CleanupParameter(Context.Parameters["StartupUI"]).ToLower().Equals("1"))
            {
                StartupManager.AddToStartup(path);
            }
            else
            {
                StartupManager.RemoveFromStartup();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
