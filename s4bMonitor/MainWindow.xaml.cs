/*
 * Runs a tray-resident window that polls a local connector every five seconds and a GaldeTia check
 * every minute, shows the connector's JSON as a tree, and restarts Skype4BizDriver when the
 * reported state is empty or invalid. Timer callbacks and config-watcher events arrive off the UI
 * thread and reach the controls through Dispatcher.Invoke. Closing is turned into hiding to the
 * tray; only the tray menu's Exit sets closeButtonClicked so the window really closes. The other
 * handlers pass settings and support tab input to the Support instance and show the outcome in
 * coloured message text.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using OnPremUtils;
using BraleTro;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Forms.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Timer = System.Threading.Timer;

namespace s4bMonitor
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 system-command message and its close command, matched in HandleMessages to catch
        /// the title-bar close before WPF starts closing the window.
        /// </summary>
        private const int WmSysCommand = 0x0112;
        private const int ScClose = 0xF060;

        private readonly NotifyIcon ni = new NotifyIcon();
        /// <summary>
        /// Assigned once in the constructor and shared by the timers and every click handler; it
        /// also holds the latest connector response in responseString.
        /// </summary>
        private readonly Support support = null;
        /// <summary>
        /// Filled only by Decode_Click and passed to Support.Email, so the mail is sent through the
        /// server captured at decode time, not the current text of the SmtpServer box.
        /// </summary>
        private string smtpServer = null;


        /// <summary>
        /// The field initializer's watcher is replaced in the constructor by the one
        /// PrepareConfigWatcher returns.
        /// </summary>
        private readonly FileSystemWatcher configWatcher = new FileSystemWatcher();

        public Attachment Atc = null;
        public string FTPID = null;
        public string FTPPassword = null;
        public string password = null;
        public string fromEmail = null;
        /// <summary>
        /// Set only by Menu_Exit; while false, Window_Closing cancels every close and hides the
        /// window instead.
        /// </summary>
        private bool closeButtonClicked = false;

        public MainWindow()
        {
            // The logger is loaded first so that failures in the steps below can already be
            // logged.
            AppLogger.LoadAppLogger();

            // If the configuration does not load, the rest of construction is skipped: no
            // controls, driver, tray icon or timers are set up.
            if (!SkyperConfig.Load())
            {
                MessageBox.Show("Config loading failed, from location: " + Paths.ConfigPath);
                return;
            }

            var cw = new ConfigWatcher(this);
            configWatcher = cw.PrepareConfigWatcher();

            // Subscribed before the window handle exists, because the message hook can only be
            // added once SourceInitialized reports that the handle is there.
            SourceInitialized += OnSourceInitialized;

            InitializeComponent();


            // A failed start is only reported; the status timer below tries Start again whenever
            // the connector reports no valid state.
            if (!Skype4BizDriver.Start())
            {
                string err = Skype4BizDriver.lastErrorMsg;
                string error = "Skype for business driver has failed.\nPlease contact support.\n{0}".xFmt(err);
                System.Windows.MessageBox.Show(error);
            }

            ni.Icon = Icons.Ralvirex32;
            ni.Visible = true;
            ni.Text = "Ralvirex SkypeConnector Monitor";
            ni.MouseDown += NotifyIcon_Click;
            // The window starts hidden, and the tray icon's left click is the way to show it.
            Visibility = Visibility.Hidden;

            // Extension data must be loaded before SettingsSetUp, which reads
            // ExtensionData.RalvirexExt and UserUriHash.
            ExtensionData.LoadExtensionDataFromConnector();
            AppLogger.LoadConfigBasedLoggers();


            StartupCheckBox.IsChecked = StartupManager.StartupFileExists();

            // Support must exist before Update, because the timers start at once and call into it
            // on their first tick.
            support = new Support();
            Update();
            VersionLabel.Content = support.UpdateSkypeConnectorVersion();

            SettingsSetUp();
        }

        /// <summary>
        /// Both timers are kept in fields so they stay referenced and keep firing for the life of
        /// the window.
        /// </summary>
        private Timer connectorTimerStatus;
        private Timer ralvirexTimerStatus;

        public void Update()
        {
            TimeSpan dueTime = TimeSpan.Zero;
            TimeSpan frequency = TimeSpan.FromSeconds(5);

            // Fires at once, then every five seconds on a thread-pool thread. The async lambda
            // returns at its first await, so a new tick can start while an earlier Update is still
            // in progress.
            connectorTimerStatus = new Timer(async e =>
            {
                await support.Update();

                UpdateSkypeConnectorStatus(support.responseString);
            }, null, dueTime, frequency);


            // Same pattern on a sixty-second period; UpdateGaldeTiaStatus handles the move to the
            // UI thread.
            ralvirexTimerStatus = new Timer(async e =>
            {
                string galdeTiaStatus = new GaldeTia().CheckGaldeTiaStatus();

                await UpdateGaldeTiaStatus(galdeTiaStatus);
            }, null, dueTime, TimeSpan.FromSeconds(60));
        }

        public void UpdateSkypeConnectorStatus(string responseString)
        {
 

            // A null response means the connector did not answer, handled in the else branch by
            // showing "Not running" and restarting the driver.
            if (responseString!=null)
            {

  
                // The indented JSON feeds the tree, while the raw string is deserialized for the
                // Lync and Connector sections used in the label and text boxes.
                string formattedJson = support.JsonFormatter(responseString);
                Lync lync = GetStatus.Deserialize(responseString).Lync;
                Connector connector = GetStatus.Deserialize(responseString).Connector;


                // Runs on the UI thread because this method is called from the timer's thread-pool
                // callback; Invoke blocks that callback until the controls are updated.
                Dispatcher.Invoke(() =>
                {


                    JObject Jobj = JObject.Parse(formattedJson);

                    // The tree is rebuilt from scratch each tick, so expansion a user makes below
                    // the top node does not survive the next refresh.
                    StatusTreeView.Items.Clear();
                    TreeViewItem treeNode = new TreeViewItem
                    {
                        Header = "API-OPS"
                    };
                    treeNode.Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83));
                    string DisplayName = support.Readname(Jobj);
                    StatusTreeView.Items.Add(treeNode);
                    // ItemCollection.Add returns the new item's index, so this reads back the
                    // just-added child; it is typed dynamic so the matching AddNode overload is
                    // chosen at run time.
                    dynamic treeName = treeNode.Items[treeNode.Items.Add(new TreeViewItem
                    {
                        Header = DisplayName,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83))
                    })];
                    treeNode.IsExpanded = true;
                    support.AddNode(Jobj, treeName);
                    support.TraverseSearch(StatusTreeView.Items);
                    PingTreeView.Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83));



                    StatusTreeView.UpdateLayout();
                    if (lync.lyncObjectState != string.Empty)
                        SkypeStatusLabel.Content = lync.lyncObjectState;
                    else
                        SkypeStatusLabel.Content = "Not running";



                    // Example: a state of "Invalid" is shown as-is on the label and also triggers
                    // a restart, and this repeats on every five-second tick while the state or the
                    // user URI stays empty or invalid.
                    if((lync.lyncObjectState == string.Empty  || lync.lyncObjectState == "Invalid") || lync.userUri == string.Empty)
                        Skype4BizDriver.Start();

                    // These overwrite the values SettingsSetUp put in from ExtensionData with the
                    // connector's current ones.
                    DeviceID.Text = connector.userUriHash;
                    ExtensionTextBox.Text = lync.userUri;


                });
            }
            else {
                Dispatcher.Invoke(() =>
                {
                    
                        SkypeStatusLabel.Content = "Not running";
                        Skype4BizDriver.Start();

                });
            }
 
        }

        /// <summary>
        /// Has no await, so the returned task is already complete when it comes back; the work is
        /// the synchronous Invoke onto the UI thread.
        /// </summary>
        public async Task UpdateGaldeTiaStatus(string galdeTiaStatus)
        {
            Dispatcher.Invoke(() =>
            {
                GaldeTiaStatus.Content = galdeTiaStatus;
                GaldeTiaStatus.Foreground = new SolidColorBrush(Colors.White);
                GaldeTiaStatus.UpdateLayout();
            });
        }

        public void SettingsSetUp()
        {
            string org = SkyperConfig.OrgID;
            string extension = ExtensionData.RalvirexExt;
            string deviceId = ExtensionData.UserUriHash;

            // With no org ID the window opens on the Settings tab with a red prompt, because the
            // connector settings depend on it.
            if (string.IsNullOrEmpty(org))
            {
                SettingsTab.IsSelected = true;
                OrgIdTextBox.BorderBrush = Brushes.Red;
                SettingsMessageTextBox.Text = "Please provide neccessary information!";
                SettingsMessageTextBox.Foreground = Brushes.Red;
            }
            else
            {
                OrgIdTextBox.Text = org;
            }

            ExtensionTextBox.Text = extension;
            DeviceID.Text = deviceId;
        }

        private void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and the first missing item is reported: the SMTP box, then the
            // receiver, then the credentials from Decode_Click.
            if (string.IsNullOrEmpty(SmtpServer.Text))
            {
                SettingsMessageTextBoxMail.Text = "Could not send because SMTP is not set!";
                SettingsMessageTextBoxMail.Foreground = Brushes.Red;
            }
            else if (string.IsNullOrEmpty(Receiver.Text))
            {
                SettingsMessageTextBoxMail.Text = "Could not send because Receiver was not set";
                SettingsMessageTextBoxMail.Foreground = Brushes.Red;
            }
            else if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(fromEmail))
            {

                SettingsMessageTextBoxMail.Text = "Decoded credentials are empty";
                SettingsMessageTextBoxMail.Foreground = Brushes.Red;
            }
            else
            {
                // Atc is null unless OpenFileBrowser_Click built an attachment, so mail can be
                // sent with none.
                support.Email(fromEmail, password, MessageBody.Text, Receiver.Text, Atc, smtpServer);
            }
        }

        private void Decode_Click(object sender, RoutedEventArgs e)
        {
            // The result is read by position: index 0 is the SMTP server, 1 the sender address and
            // 2 the password, so at least three entries are needed.
            string[] response = support.DecodeMail(EncodedText.Text);
            SmtpServer.Text = response[0];
            fromEmail = response[1];
            password = response[2];
            smtpServer = SmtpServer.Text; 

        }


        private void NotifyIcon_Click(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The outer if has no braces; the first else belongs to the visibility test and the
            // last else to the button test.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                if (Visibility != Visibility.Hidden)
                {
                    Visibility = Visibility.Hidden;
                }
                else
                {
                    Visibility = Visibility.Visible;
                    Activate();
                    ShowInTaskbar = true;
                }
            else
            {
                // Any button other than left builds a new menu with a single Exit item and assigns
                // it on mouse-down, so it is in place when the icon opens its menu for that click.
                var menu = new ContextMenu();
                menu.MenuItems.Add("Exit", Menu_Exit);
                ni.ContextMenu = menu;
            }
        }


        private void RestartConnector_Click(object sender, RoutedEventArgs e)
        {
            // Clears the notice OnConfigChanged shows, since a restart is what that notice asks
            // for.
            ConfigStateLabel.Content = string.Empty;

            if (!Skype4BizDriver.Start())
            {
                string err = Skype4BizDriver.lastErrorMsg;
                string error = "Skype for business driver has failed.\nPlease contact support.\n{0}".xFmt(err);
                System.Windows.MessageBox.Show(error);
            }

           
        }

        

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // This covers closes that bypass HandleMessages; only the Exit menu lets the close go
            // through.
            if (!closeButtonClicked)
            {
                e.Cancel = true;
                Hide();
                ni.Visible = true;
                ShowInTaskbar = false;
            }
            else
                ni.Icon = null;
        }

        private void OpenFileBrowser_Click(object sender, RoutedEventArgs e)
        {
            var fileDialog = new OpenFileDialog();
            fileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            fileDialog.InitialDirectory = Paths.LogPath;
            // The dialog result is not checked; on cancel FileName is empty, the Attachment
            // constructor throws, the empty catch swallows it and Atc stays null.
            fileDialog.ShowDialog();

            string filePath = fileDialog.FileName;
            // Any earlier attachment is disposed first so only one file is held open.
            Atc?.Dispose();
            Atc = null;
            try {
                Atc = new Attachment(filePath);
            }
            catch
            {
            }
            
            LogFileTextBox.Text = filePath;
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsMessageTextBox.Text = null;
            string orgId = OrgIdTextBox.Text;

            if (string.IsNullOrEmpty(orgId))
            {
                OrgIdTextBox.BorderBrush = Brushes.Red;
                SettingsMessageTextBox.Text = "Please provide valid information!";
                SettingsMessageTextBox.Foreground = Brushes.Red;

                // An empty entry is rejected and the box is refilled with the saved config value.
                OrgIdTextBox.Text = SkyperConfig.OrgID;
            }
            else
            {
                // The org ID is written to the config file; the returned flag decides which
                // message is shown.
                bool configChanged = support.UpdateConfigFile(orgId, false);

                if (configChanged)
                {
                    SettingsMessageTextBox.Text = "Settings saved successfully!";
                    SettingsMessageTextBox.Foreground = Brushes.ForestGreen;

                    OrgIdTextBox.BorderBrush = Brushes.LightGray;
                    ExtensionTextBox.BorderBrush = Brushes.LightGray;
                }
                else
                {
                    SettingsMessageTextBox.Text = "Saving settings failed!";
                    SettingsMessageTextBox.Foreground = Brushes.Red;
                }
            }
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so a selection change in a nested list or
        /// combo box also runs this reset.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SupportMessageTextBox.Text = null;
            SettingsMessageTextBox.Text = null;
            LogFileTextBox.Text = null;
            FtpServer.Text = null;
            OrgIdTextBox.BorderBrush = Brushes.LightGray;
            ExtensionTextBox.BorderBrush = Brushes.LightGray;

            try
            {
                // Reading the config value may throw; the box is then left empty instead of
                // failing the tab switch.
                EncodedText.Text = SkyperConfig.CryptedInfo;
            }
            catch
            {
                EncodedText.Text = null;
            }
            
            
        }

        private void UploadLogFile_Click(object sender, RoutedEventArgs e)
        {
            SupportMessageTextBox.Text = null;

            string logFile = LogFileTextBox.Text;
            string ftpServer = FtpServer.Text;
            string ftpId = FtpHostID.Text;
            string ftpPassword = PasswordBox.Password;

            // All four inputs are needed for FTPUpload, so the upload is not tried if any is
            // empty.
            if (string.IsNullOrEmpty(logFile) || string.IsNullOrEmpty(ftpServer) || string.IsNullOrEmpty(ftpId) || string.IsNullOrEmpty(ftpPassword)) 
            {
                SupportMessageTextBox.Text = "None of the parameters can be empty!";
                SupportMessageTextBox.Foreground = Brushes.Red;

                return;
            }

            bool uploadSuccess = support.FTPUpload(logFile, ftpServer, ftpId, ftpPassword);

          
                
            if(uploadSuccess)
            {
                SupportMessageTextBox.Text = "File upload successful!";
                SupportMessageTextBox.Foreground = Brushes.ForestGreen;
            }
            else
            {
                SupportMessageTextBox.Text = "File upload unsuccessful!";
                SupportMessageTextBox.Foreground = Brushes.Red;
            }
                
        }

        private async void Ping_Click(object sender, RoutedEventArgs e)
        {
            // The await resumes on the UI thread, so the tree below is built directly; a null
            // result leaves the previous ping tree unchanged.
            JObject Jobj = await support.PingAsync();

            if (Jobj != null)
            {
                try
                {
                    PingTreeView.Items.Clear();
                    TreeViewItem treeNode = new TreeViewItem
                    {
                        Header = "API-OPS",
                        Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83))
                    };
                    treeNode.IsExpanded = true;
                    string DisplayName = support.Readname(Jobj);
                    PingTreeView.Items.Add(treeNode);
                    dynamic treeName = treeNode.Items[treeNode.Items.Add(new TreeViewItem
                    {
                        Header = DisplayName,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83))
                    })];
                    support.AddNode(Jobj, treeName);
                    support.TraverseSearch(PingTreeView.Items);
                    PingTreeView.Foreground = new SolidColorBrush(Color.FromRgb(40, 48, 83));

                    // Already on the UI thread, so Invoke runs the layout update at once.
                    Dispatcher.Invoke(() =>
                    {
                        PingTreeView.UpdateLayout();
                    });
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex);
                }

            }
        }

        private void Upload_Logfile(object sender, RoutedEventArgs e)
        {
            SettingsMessageTextFile.Text = null;
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            // Opens in the log subfolder named from the device hash that ExtensionData loaded at
            // startup.
            openFileDialog.InitialDirectory = Paths.LogPath + @"\devid_" + ExtensionData.UserUriHash;


            // Cancelling the dialog leaves the message text cleared and uploads nothing.
            if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // The dialog itself is passed, so Support reads the chosen file from it.
            bool success = support.Upload_Logfile(openFileDialog);

            if (success)
            {
                SettingsMessageTextFile.Text = "File uploaded successfully!";
                SettingsMessageTextFile.Foreground = Brushes.ForestGreen;
            }
            else
            {
                SettingsMessageTextFile.Text = "File uploaded unsuccessfully";
                SettingsMessageTextFile.Foreground = Brushes.Red;
            }
        }

        private void Menu_Exit(object sender, EventArgs e)
        {

            // Must be set before Close so Window_Closing lets this close through and removes the
            // tray icon image.
            closeButtonClicked = true;
            Close();

        }

        private void BrowseApplicationData(object sender, RoutedEventArgs e)
        {
            // Shell execute with the open verb lets the shell pick the handler for Paths.AppPath,
            // such as a file explorer window for a folder.
            var p = new ProcessStartInfo
            {
                FileName = Paths.AppPath,
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(p);
        }

        /// <summary>
        /// Has the FileSystemEventHandler shape so it can be attached to a watcher's events; those
        /// events arrive on a worker thread, hence Invoke.
        /// </summary>
        public void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ConfigStateLabel.Foreground = Brushes.Yellow;
                ConfigStateLabel.Content = "Config change detected,\n please restart connector";
            });
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // The handle exists by the time SourceInitialized fires, so the source is available to
            // hook.
            var source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(HandleMessages);
        }

        private IntPtr HandleMessages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The low four bits of wParam are used by the system and are masked off; for example
            // 0xF063 & 0xFFF0 gives 0xF060, which is still treated as close.
            if (msg == WmSysCommand && ((int)wParam & 0xFFF0) == ScClose)
            {
                // Marking the message handled stops the default close, so Closing is never raised
                // on this path and the window only hides.
                handled = true;
                Hide();
                ni.Visible = true;
                ShowInTaskbar = false;
            }

            return IntPtr.Zero;
        }

        private void Startup_Click(object sender, RoutedEventArgs e)
        {
            // Reads .Value directly, which works because the box is only ever checked or unchecked
            // here.
            if (StartupCheckBox.IsChecked.Value)
                StartupManager.AddToStartup(AppDomain.CurrentDomain.BaseDirectory);
            else
                StartupManager.RemoveFromStartup();
        }
    }


    namespace Properties
    {
        /// <summary>
        /// Typed access to the assembly's embedded resources under the name
        /// s4bMonitor.Properties.Resources.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        internal class Resources
        {

            private static global::System.Resources.ResourceManager resourceMan;

            private static global::System.Globalization.CultureInfo resourceCulture;
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            internal Resources()
            {
            }

            ///<summary>
            ///  Returns the cached ResourceManager instance used by this class.
            ///</summary>
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Resources.ResourceManager ResourceManager
            {
                get
                {
                    // The manager is created on first access and cached; there is no lock, so two
                    // threads arriving together may each create one, and the last one stored is
                    // the one kept.
                    if ((resourceMan == null))
                    {
                        global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("s4bMonitor.Properties.Resources", typeof(Resources).Assembly);
                        resourceMan = temp;
                    }
                    return resourceMan;
                }
            }

            ///<summary>
            ///  Overrides the current thread's CurrentUICulture property for all
            ///  resource lookups using this strongly typed resource class.
            ///</summary>
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Globalization.CultureInfo Culture
            {
                get
                {
                    // A null culture lets the ResourceManager use the current UI culture for
                    // lookups.
                    return resourceCulture;
                }
                set
                {
                    resourceCulture = value;
                }
            }
        }


        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
        internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
        {

            /// <summary>
            /// Synchronized wraps the single instance so that settings access from several threads
            /// goes through a thread-safe wrapper.
            /// </summary>
            private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

            public static Settings Default
            {
                get
                {
                    return defaultInstance;
                }
            }
        }
    }
}
