/*
 * Runs the tray-resident client for a busylight. At start it keeps only one running instance,
 * picks branding and Microsoft sign-in settings from the assembly title, imports leftover settings
 * files into a registry key, builds the tray menu and tries a login from saved registry values. A
 * successful login, by password, by a saved object id or by interactive Microsoft sign-in, hides
 * the window and starts RabbitMQHandler.Listen on a background task with a token that logout
 * cancels. The tray menu either pins the light to a fixed colour, setting RabbitMQHandler.IsStatic
 * and the staticStatus registry value, or returns it to automatic mode. The registry key carries
 * state between runs, and the menu handlers find tray items by fixed index.
 */
using Busylight;
using BusyLightApplication.Models;
using BusyLightApplication.Properties;
using BusyLightApplication.Utillies;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using EventLog = System.Diagnostics.EventLog;
using EventLogEntryType = System.Diagnostics.EventLogEntryType;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace BusyLightApplication
{
    public partial class MainWindow : Window
    {
        private readonly NotifyIcon notifyIcon;
        private readonly IntegrationApi integrationApi = new IntegrationApi();
        private readonly RabbitMQHandler rabbitMQHandler;
        private readonly BusyLightApi busylight;
        /// <summary>
        /// Token source for the running listener task. ShowWindow cancels it, and LoginSuccess
        /// replaces it once it is cancelled, because a cancelled source cannot be reset for a new
        /// listener.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Read once in the constructor. It is the switch key for branding, update host, link
        /// targets and the sign-in error text, and any unrecognised title falls to the default
        /// branches.
        /// </summary>
        private readonly string AssemblyTitle;
        /// <summary>
        /// These MSAL settings are static, so they are shared across instances. The constructor's
        /// title switch must assign _clientId and _redirectUri before _clientApp is built from
        /// them.
        /// </summary>
        private static string _clientId;
        private static string _tenant = "common";
        private static string _instance = "https://login.microsoftonline.com/";
        /// <summary>
        /// Built once in the constructor and exposed through PublicClientApp. AD_Login_Click uses
        /// it for interactive token acquisition.
        /// </summary>
        private static IPublicClientApplication _clientApp;
        private static string _redirectUri;
        public static IPublicClientApplication PublicClientApp => _clientApp;
        /// <summary>
        /// The only scope requested. It is enough for the profile read that GetHttpContentWithToken
        /// performs with the resulting token.
        /// </summary>
        private string[] _scopes = { "user.read" };
        /// <summary>
        /// Profile endpoint called with the interactive token. The Id field of its JSON reply is
        /// what AD_Login_Click sends to AdLogin and stores as Oid.
        /// </summary>
        private string graphAPIEndpoint = "https://graph.microsoft.com/v1.0/me";
        AesEncryptionUtility aesEncryptionUtility;
        /// <summary>
        /// Registry key that holds credentials, tokens, volume and status settings. The constructor
        /// opens it before ReadAndRemoveOldFiles, SetupNotify and AttemptToLogin, which all read or
        /// write it.
        /// </summary>
        readonly RegistryKey key;
        /// <summary>
        /// Automatic is the zero value, so a test such as status &gt; Automatic selects any fixed
        /// colour. Handlers store the names, not the numbers, in staticStatus, and SavedStatus maps
        /// them back.
        /// </summary>
        public enum BusyLightStaticStatus
        {
            Automatic,
            Off,
            Green,
            Yellow,
            Red
        }

        /// <summary>
        /// The order of steps matters: the key, the title switch and the handler objects must all
        /// exist before AttemptToLogin runs at the end.
        /// </summary>
        public MainWindow()
        {
            var assembly = Assembly.GetExecutingAssembly();
            AssemblyTitle = (assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute)).SingleOrDefault() as AssemblyTitleAttribute)?.Title;
            var resourceName = assembly.GetName().Name;
            // Runs before InitializeComponent, so a second copy exits before it builds any window
            // or tray icon.
            CloseExistingProcesses();
            InitializeComponent();
            notifyIcon = new NotifyIcon();
            Title = AssemblyTitle;
            aesEncryptionUtility = new AesEncryptionUtility();
            key = RegistryKeyUtility.SetRegistryKey();
            Height = 513;

            // Branding and app registration depend only on the title. A title that is neither of
            // the two named cases gets the default branch's logo, text, client id and redirect
            // URI.
            switch (AssemblyTitle)
            {
                case "Zalmetro Busylight":
                    LogoImage.Source = new BitmapImage(new Uri($"pack://application:,,,/{resourceName};component/Images/Zalmetro-logo@2x.png"));
                    LogoImage.Height = 60;
                    LogoImage.Width = 235;
                    not_customer.Text = "Ikke Valvizo-kunde?";
                    _clientId = "00000000-0000-0000-0000-000000000001";
                    _redirectUri = $"msal00000000-0000-0000-0000-000000000001://auth";
                    break;
                case "MitTelreRix Busylight":
                    LogoImage.Source = new BitmapImage(new Uri($"pack://application:,,,/{resourceName};component/Images/Telrerix-logo@2x.png"));
                    LogoImage.Height = 60;
                    LogoImage.Width = 204;
                    not_customer.Text = "Ikke TelreRix-kunde?";
                    _clientId = "00000000-0000-0000-0000-000000000002";
                    _redirectUri = $"msal00000000-0000-0000-0000-000000000002://auth";
                    break;
                default: // Brinotra
                    LogoImage.Source = new BitmapImage(new Uri($"pack://application:,,,/{resourceName};component/Images/brinotra-logo@2x.png"));
                    LogoImage.Width = 140;
                    LogoImage.Height = 59;
                    not_customer.Text = "Ikke Midavel-kunde?";
                    _redirectUri = $"msal00000000-0000-0000-0000-000000000003://auth";
                    _clientId = "00000000-0000-0000-0000-000000000003";
                    break;
            }
            // The authority is the instance joined with the "common" tenant. The redirect URI
            // comes from the title switch above, so this build must stay after it.
            _clientApp = PublicClientApplicationBuilder.Create(_clientId)
                  .WithAuthority(_instance + _tenant, true).WithRedirectUri(_redirectUri)
               .Build();

            // Old settings are imported first, so that SetupNotify can read busyLightVolume and
            // AttemptToLogin can read the stored credentials.
            ReadAndRemoveOldFiles();
            SetupNotify();
            // The handler is created before AttemptToLogin, because ApplyStaticStatus calls
            // rabbitMQHandler.SetStatus during the login attempt.
            rabbitMQHandler = new RabbitMQHandler();
            busylight = new BusyLightApi();
            cancellationTokenSource = new CancellationTokenSource();
            AttemptToLogin();
            // This call is async void and is not awaited. The constructor carries on once the
            // first download await starts, and all of the method's errors stay inside its own
            // catch.
            CheckForNewVersionAsync();
        }

        /// <summary>
        /// Window_Initialized sets Topmost and Window_ContentRendered clears it. Together they
        /// bring the window to the front at startup without keeping it above other windows
        /// afterwards.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            Topmost = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Topmost = false;
        }

        /// <summary>
        /// Matches other processes by this executable's process name. The earlier instance keeps
        /// running, and this new one shuts the application down and then kills itself.
        /// </summary>
        private void CloseExistingProcesses()
        {
            var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            // Current process is also counted, so start at 1.
            if (processes.Length >= 2)
            {
                Application.Current.Shutdown();
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Fetches the latest-version record from a title-specific host. It deletes stale
        /// installers when the app is current; otherwise it downloads the newer MSI and offers to
        /// run it. Any failure, including a missing JSON token, ends in the catch, which writes to
        /// the event log.
        /// </summary>
        private async void CheckForNewVersionAsync()
        {
            try
            {
                // Download available version.
                var host = "http://localhost:55441/api/Files?name=Busylight";

                // With a debugger attached, the local development host set above is kept instead
                // of the branded host.
                if (!Debugger.IsAttached)
                {
                    switch (AssemblyTitle)
                    {
                        case "Zalmetro Busylight":
                            host = "https://zalmetro.example/api/Files?name=Busylight";
                            break;
                        case "MitTelreRix Busylight":
                            host = "https://mit.telrerix.example/api/Files?name=Busylight";
                            break;
                        default: //Brinotra Busylight
                            host = "https://brinotra.example/api/Files?name=Busylight";
                            break;
                    }
                }

                using (WebClient client = new WebClient())
                {
                    // The reply is expected to hold Latest.Version and Latest.Url. If either is
                    // missing, SelectToken yields null, ToString throws, and the catch below
                    // handles it.
                    var jObject = JObject.Parse(await client.DownloadStringTaskAsync(new Uri(host)));
                    var availableVersionString = jObject.SelectToken("$.Latest.Version").ToString();
                    var downloadUrl = jObject.SelectToken("$.Latest.Url").ToString();

                    // A version string that does not parse stops the check quietly, with no
                    // download and no log entry.
                    if (!Version.TryParse(availableVersionString, out var availableVersion))
                    {
                        return;
                    }

                    var assembly = Assembly.GetExecutingAssembly();
                    var currentVersion = assembly.GetName().Version;

                    // Remove old installation file(s).
                    var tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");

                    // Exit here if current version number is greater than or equal to available version number
                    if (availableVersion <= currentVersion)
                    {
                        var installationFiles = Directory.GetFiles(tempDirectory, "BusylightUpdate-*.msi");

                        foreach (var file in installationFiles)
                        {
                            File.Delete(file);
                        }

                        return;
                    }

                    var updateFilePath = Path.Combine(tempDirectory, $"BusylightUpdate-{availableVersion}.msi");

                    // Any earlier copy under the same name is removed before the download writes
                    // the file again.
                    if (File.Exists(updateFilePath))
                    {
                        File.Delete(updateFilePath);
                    }

                    await client.DownloadFileTaskAsync(downloadUrl, updateFilePath);
                    // The dialog defaults to No, so pressing Enter skips the install and leaves
                    // the downloaded file for the next start.
                    var result = MessageBox.Show($"En ny version af {AssemblyTitle} er fundet og hentet, ønsker du at installere denne nu?", "Ny version tilgængelig", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                    // The MSI is started through the shell. Closing the window then fires
                    // Window_Closed, which shuts the application down and kills the process.
                    if (result == MessageBoxResult.Yes)
                    {
                        Process.Start(updateFilePath);
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Includes the exception message and stack trace, so a failed check is visible
                // only in the Windows Application event log.
                var error = $@"{AssemblyTitle} could not look for new update due to an exception ({ex.Message}):{Environment.NewLine}{ex.StackTrace}";

                EventLog.WriteEntry("Application", error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds the tray menu. Other methods use fixed indices into it: 0 is login/logout, 1 is
        /// the sound submenu, 2 is help, 4 to 8 are Green, Yellow, Red, Off and Automatic, and 12
        /// is close. The "-" entries also count as items, so inserting or reordering items breaks
        /// SetCheckmark, Logout and the login code.
        /// </summary>
        private void SetupNotify()
        {
            notifyIcon.Text = AssemblyTitle;
            notifyIcon.Visible = true;
            notifyIcon.Icon = Properties.Resources.favicon;
            notifyIcon.ContextMenuStrip = new ContextMenuStrip();

            // Its text switches between "Log ind" and "Log ud" after login. Either way, the
            // handler is Logout.
            notifyIcon.ContextMenuStrip.Items.Add("Log ind", null, Logout);
            // The sound submenu starts hidden. Successful logins make it visible, and Logout hides
            // it again.
            notifyIcon.ContextMenuStrip.Items.Add("Slå lyd til/fra").Visible = false;
            notifyIcon.ContextMenuStrip.Items.Add("Hjælp", null, Help_Click);
            notifyIcon.ContextMenuStrip.Items.Add("-");
            notifyIcon.ContextMenuStrip.Items.Add("Grøn", null, Turn_Green);
            notifyIcon.ContextMenuStrip.Items.Add("Gul", null, Turn_Yellow);
            notifyIcon.ContextMenuStrip.Items.Add("Rød", null, Turn_Red);
            notifyIcon.ContextMenuStrip.Items.Add("Slukket", null, Turned_Off);
            notifyIcon.ContextMenuStrip.Items.Add("Automatisk", null, Automatic);
            notifyIcon.ContextMenuStrip.Items.Add("-");
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString()) { Enabled = false });
            notifyIcon.ContextMenuStrip.Items.Add("-");
            notifyIcon.ContextMenuStrip.Items.Add("Luk", null, CloseBusyLightApplication);

            (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Add("Høj", null, SoundOnOff);
            (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Add("Middel", null, SoundOnOff);
            (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Add("Lav", null, SoundOnOff);
            (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Add("Ingen lyd", null, SoundOnOff);

            // The loop body does the same work on each pass. It checks the submenu entry that
            // matches the saved volume.
            for (int i = 0; i < (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Count; i++)
            {
                // A missing or empty volume value is written as "Mute" first, so the switch below
                // reads a value on every pass.
                if (key.GetValue("busyLightVolume") == null || String.IsNullOrEmpty(key.GetValue("busyLightVolume").ToString()))
                {
                    key.SetValue("busyLightVolume", "Mute", RegistryValueKind.String);
                }
                // These strings are the values SoundOnOff writes through BusylightVolume. Any
                // other stored value leaves every sound entry unchecked.
                switch (key.GetValue("busyLightVolume").ToString())
                {
                    case "High":
                        ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[0]).Checked = true;
                        break;
                    case "Middle":
                        ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[1]).Checked = true;
                        break;
                    case "Low":
                        ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[2]).Checked = true;
                        break;
                    case "Mute":
                        ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[3]).Checked = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Turn_Red, Turn_Yellow, Turn_Green and Turned_Off share one pattern. Each marks the
        /// colour as manual, saves the enum name in staticStatus so AttemptToLogin can restore it,
        /// moves the checkmark, and drives the light through a new BusyLightApi rather than the
        /// busylight field.
        /// </summary>
        void Turn_Red(object sender, EventArgs e)
        {
            RabbitMQHandler.IsStatic = true;
            key.SetValue("staticStatus", BusyLightStaticStatus.Red.ToString(), RegistryValueKind.String);
            SetCheckmark(BusyLightStaticStatus.Red);
            new BusyLightApi().SetBusy();
        }

        void Turn_Yellow(object sender, EventArgs e)
        {
            RabbitMQHandler.IsStatic = true;
            key.SetValue("staticStatus", BusyLightStaticStatus.Yellow.ToString(), RegistryValueKind.String);
            SetCheckmark(BusyLightStaticStatus.Yellow);
            new BusyLightApi().SetAway();
        }

        void Turn_Green(object sender, EventArgs e)
        {
            RabbitMQHandler.IsStatic = true;
            key.SetValue("staticStatus", BusyLightStaticStatus.Green.ToString(), RegistryValueKind.String);
            SetCheckmark(BusyLightStaticStatus.Green);
            new BusyLightApi().SetAvailable();
        }

        void Turned_Off(object sender, EventArgs e)
        {
            RabbitMQHandler.IsStatic = true;
            key.SetValue("staticStatus", BusyLightStaticStatus.Off.ToString(), RegistryValueKind.String);
            SetCheckmark(BusyLightStaticStatus.Off);
            new BusyLightApi().SetOff();
        }

        /// <summary>
        /// Clears the manual flag and reapplies the last status that RabbitMQHandler holds, so the
        /// light returns to the live state at once.
        /// </summary>
        void Automatic(object sender, EventArgs e)
        {
            RabbitMQHandler.IsStatic = false;
            key.SetValue("staticStatus", BusyLightStaticStatus.Automatic.ToString(), RegistryValueKind.String);
            SetCheckmark(BusyLightStaticStatus.Automatic);
            rabbitMQHandler.SetStatus(RabbitMQHandler.status);
        }

        /// <summary>
        /// Checks exactly one of items 4 to 8, the one that matches activeSetting, and unchecks the
        /// rest.
        /// </summary>
        private void SetCheckmark(BusyLightStaticStatus activeSetting)
        {
            ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[4]).Checked = (BusyLightStaticStatus.Green == activeSetting);
            ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[5]).Checked = (BusyLightStaticStatus.Yellow == activeSetting);
            ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[6]).Checked = (BusyLightStaticStatus.Red == activeSetting);
            ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[7]).Checked = (BusyLightStaticStatus.Off == activeSetting);
            ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[8]).Checked = (activeSetting == BusyLightStaticStatus.Automatic);
        }

        /// <summary>
        /// Unchecks every volume entry and then checks the one clicked, matched by its menu text.
        /// Any text other than the first three falls to the default branch and is saved as Mute.
        /// </summary>
        void SoundOnOff(object sender, EventArgs e)
        {
            ToolStripItem menuItem = (ToolStripItem)sender;
            for (int i = 0; i < (notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems.Count; i++)
            {
                ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[i]).Checked = false;
            }
            switch (menuItem.Text)
            {
                case "Høj":
                    ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[0]).Checked = true;
                    key.SetValue("busyLightVolume", BusylightVolume.High, RegistryValueKind.String);
                    break;
                case "Middel":
                    ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[1]).Checked = true;
                    key.SetValue("busyLightVolume", BusylightVolume.Middle, RegistryValueKind.String);
                    break;
                case "Lav":
                    ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[2]).Checked = true;
                    key.SetValue("busyLightVolume", BusylightVolume.Low, RegistryValueKind.String);
                    break;
                default:
                    ((ToolStripMenuItem)(notifyIcon.ContextMenuStrip.Items[1] as ToolStripMenuItem).DropDownItems[3]).Checked = true;
                    key.SetValue("busyLightVolume", BusylightVolume.Mute, RegistryValueKind.String);
                    break;
            }
        }

        /// <summary>
        /// The tray handlers store enum names such as "Green" in staticStatus, while Logout stores
        /// "0". The live RabbitMQHandler.status is therefore saved to the registry only when
        /// staticStatus holds "0".
        /// </summary>
        private void CloseBusyLightApplication(object sender, EventArgs e)
        {
            var status = key.GetValue("staticStatus");

            if (status != null && status.ToString() == "0")
            {
                key.SetValue("status", RabbitMQHandler.status.ToString(), RegistryValueKind.String);
            }
            
            notifyIcon.Visible = false;
            // Turns the light off before shutting down, so the device is left dark when the app
            // closes.
            busylight.SetOff();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Handles both the "Log ind" and "Log ud" clicks. It wipes the saved credentials, tokens
        /// and status, then shows the login window.
        /// </summary>
        private void Logout(object sender, EventArgs e)
        {
            passwordInput.Clear();
            notifyIcon.ContextMenuStrip.Items[0].Text = "Log ind";
            notifyIcon.ContextMenuStrip.Items[1].Visible = false;
            key.SetValue("username", "", RegistryValueKind.String);
            key.SetValue("password", "", RegistryValueKind.String);
            key.SetValue("refreshToken", "", RegistryValueKind.String);
            key.SetValue("accessToken", "", RegistryValueKind.String);
            // The empty Guid and false are written as strings. AdLogin becomes "False", so
            // AttemptToLogin's "True" test skips the object-id login on the next start.
            key.SetValue("ClientId", Guid.Empty, RegistryValueKind.String);
            key.SetValue("Oid", "", RegistryValueKind.String);
            key.SetValue("AdLogin", false, RegistryValueKind.String);
            key.SetValue("status", "", RegistryValueKind.String);
            key.SetValue("staticStatus", "0", RegistryValueKind.String);
            // ShowWindow sets the light to do-not-disturb and cancels the listener, and the SetOff
            // call afterwards overrides that. The light ends up off after logout.
            ShowWindow();
            RabbitMQHandler.IsStatic = false;
            busylight.SetOff();
        }

        /// <summary>
        /// Restores and focuses the window, then cancels the current token so the listener started
        /// by LoginSuccess receives cancellation.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            busylight.SetDnD();
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Runs after the window closes. It hides the tray icon first so no stale icon stays in the
        /// notification area, then ends the process outright.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            notifyIcon.Visible = false;
            Application.Current.Shutdown();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Shared success path for all three login routes. It hides the window into the tray and
        /// starts the listener on a thread-pool task with the current token.
        /// </summary>
        public void LoginSuccess(string eventUser, string eventPassword, string eventSource, int eventPort, string eventVHost, string queueName, string exchangeTopic)
        {
            // After a logout the old source is cancelled. A new one is created so the next
            // listener does not start out already cancelled.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }

            WindowState = WindowState.Minimized;
            Hide();
            // The token is read inside the lambda when the task runs. The source has already been
            // replaced above, so the task gets the fresh token.
            Task.Run(() => rabbitMQHandler.Listen(eventUser, eventPassword, eventSource, eventPort, eventVHost, queueName, exchangeTopic, cancellationTokenSource.Token));
        }

        /// <summary>
        /// Maps a stored staticStatus name to the enum's number. For example, "Red" returns the Red
        /// value, while "0" (written by Logout) and any unknown text return Automatic.
        /// </summary>
        public int SavedStatus(string staticStatusObject)
        {
            switch (staticStatusObject)
            {
                case "Automatic":
                    return (int)BusyLightStaticStatus.Automatic;
                case "Off":
                    return (int)BusyLightStaticStatus.Off;
                case "Green":
                    return (int)BusyLightStaticStatus.Green;
                case "Yellow":
                    return (int)BusyLightStaticStatus.Yellow;
                case "Red":
                    return (int)BusyLightStaticStatus.Red;
                default:
                    return (int)BusyLightStaticStatus.Automatic;
            }
        }

        /// <summary>
        /// Silent login at startup. It restores the saved colour mode, then tries either the
        /// object-id login (when AdLogin is "True") or the password login. On success it goes
        /// through LoginSuccess and switches the tray item to "Log ud"; on failure the window stays
        /// as it is.
        /// </summary>
        public void AttemptToLogin()
        {
            // A missing staticStatus is created as "Automatic" first, so staticStatusObject is
            // non-null before ToString is called.
            var staticStatusObject = key.GetValue("staticStatus");
            if (staticStatusObject == null)
            {
                key.SetValue("staticStatus", BusyLightStaticStatus.Automatic.ToString(), RegistryValueKind.String);
                staticStatusObject = key.GetValue("staticStatus");
            }

            var savedStaticStatus = SavedStatus(staticStatusObject.ToString());

            BusyLightStaticStatus status = BusyLightStaticStatus.Automatic;

            if (staticStatusObject != null)
            {
                status = (BusyLightStaticStatus)savedStaticStatus;
            }

            var adLoginRegistry = key.GetValue("AdLogin");

            // The string comparison works because AdLogin is stored as the text of a bool, which
            // is "True" or "False".
            if (adLoginRegistry != null && adLoginRegistry.ToString() == "True")
            {
                var clientIdRegistry = key.GetValue("ClientId");
                var oidRegistry = key.GetValue("Oid");

                // AD Login
                if (clientIdRegistry != null &&
                    !string.IsNullOrWhiteSpace(clientIdRegistry.ToString()) &&
                    Guid.TryParse(clientIdRegistry.ToString(), out var clientGuid) &&
                    oidRegistry != null &&
                    !string.IsNullOrWhiteSpace(oidRegistry.ToString()))
                {
                    try
                    {

                        // The saved colour is applied before the network login, so a pinned colour
                        // appears even if the login fails. Any exception in this block is
                        // swallowed.
                        if (status > BusyLightStaticStatus.Automatic)
                        {
                            SetCheckmark(status);
                            ApplyStaticStatus(status);
                            RabbitMQHandler.IsStatic = true;
                        }
                        else
                        {
                            SetCheckmark(BusyLightStaticStatus.Automatic);
                            ApplyStaticStatus(BusyLightStaticStatus.Automatic);
                        }

                        // Uses the stored object id and the parsed client Guid. A null result
                        // means the login was refused and changes nothing visible.
                        var result = integrationApi.AdLogin(oidRegistry.ToString(), clientGuid);

                        if (result != null)
                        {
                            // EventUser is passed for both the user and the queueName argument, so
                            // the listener's queue is named after the event user.
                            LoginSuccess(result.EventUser, result.EventPassword, result.EventSource, result.EventPort, result.EventVHost, result.EventUser, result.ExchangeTopic);

                            notifyIcon.ContextMenuStrip.Items[0].Text = "Log ud";
                            notifyIcon.ContextMenuStrip.Items[1].Visible = true;
                            loginErrorMessage.Text = "";
                            loginError.Visibility = Visibility.Hidden;
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                var usernameRegistry = key.GetValue("username");
                var passwordRegistry = key.GetValue("password");

                //Login
                if (usernameRegistry != null && passwordRegistry != null &&
                    !string.IsNullOrWhiteSpace(usernameRegistry.ToString()) &&
                    !string.IsNullOrWhiteSpace(passwordRegistry.ToString()))
                {
                    // The registry holds the password in the form EncryptPassword produced in
                    // PopulateRegistry. It is decrypted here before it is sent to Login.
                    var password = aesEncryptionUtility.DecryptPassword(key.GetValue("password").ToString());
                    var result = integrationApi.Login(key.GetValue("username").ToString(), password, new Guid(key.GetValue("ClientId").ToString()));

                    // As in the other branch, the colour mode is applied whatever the login
                    // result. Unlike that branch, IsStatic is set only by ApplyStaticStatus here.
                    if (status > BusyLightStaticStatus.Automatic)
                    {
                        SetCheckmark(status);
                        ApplyStaticStatus(status);
                    }
                    else
                    {
                        ApplyStaticStatus(BusyLightStaticStatus.Automatic);
                        SetCheckmark(BusyLightStaticStatus.Automatic);
                    }

                    if (result != null)
                    {
                        LoginSuccess(result.EventUser, result.EventPassword, result.EventSource, result.EventPort, result.EventVHost, result.EventUser, result.ExchangeTopic);

                        notifyIcon.ContextMenuStrip.Items[0].Text = "Log ud";
                        notifyIcon.ContextMenuStrip.Items[1].Visible = true;
                        loginErrorMessage.Text = "";
                        loginError.Visibility = Visibility.Hidden;
                    }
                }
            }
        }
        /// <summary>
        /// Drives the light for a chosen mode and sets RabbitMQHandler.IsStatic. Automatic hands
        /// control back to the handler, and every fixed colour calls the matching BusyLightApi
        /// method.
        /// </summary>
        private void ApplyStaticStatus(BusyLightStaticStatus status)
        {
            var busyLightApi = new BusyLightApi();
            switch (status)
            {
                case BusyLightStaticStatus.Automatic:
                    // A status still at its zero value, as before any message has arrived, is
                    // replaced by Available. Otherwise the last known status is reapplied.
                    rabbitMQHandler.SetStatus((int)RabbitMQHandler.status == 0 ? RabbitMQHandler.BusyLightStatus.Available : RabbitMQHandler.status);
                    RabbitMQHandler.IsStatic = false;
                    break;

                case BusyLightStaticStatus.Off:
                    busyLightApi.SetOff();
                    RabbitMQHandler.IsStatic = true;
                    break;

                case BusyLightStaticStatus.Green:
                    busyLightApi.SetAvailable();
                    RabbitMQHandler.IsStatic = true;
                    break;

                case BusyLightStaticStatus.Yellow:
                    busyLightApi.SetAway();
                    RabbitMQHandler.IsStatic = true;
                    break;

                case BusyLightStaticStatus.Red:
                    busyLightApi.SetBusy();
                    RabbitMQHandler.IsStatic = true;
                    break;
            }
        }

        /// <summary>
        /// Minimizing shows a balloon tip with a 1000 ms timeout hint and hides the window. From
        /// then on the app is reached only through the tray icon.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                notifyIcon.BalloonTipTitle = AssemblyTitle;
                notifyIcon.BalloonTipText = "Busylight kører nu i baggrunden.";

                notifyIcon.ShowBalloonTip(1000);
                Hide();
            }

            base.OnStateChanged(e);
        }
        /// <summary>
        /// Password login from the form. Both fields are trimmed. On success the mode is reset to
        /// Automatic; on failure an error text is shown.
        /// </summary>
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // A missing or empty ClientId is filled with a fixed Guid string, so the new Guid call
            // below has text it can parse instead of throwing.
            if (key.GetValue("ClientId") == null || string.IsNullOrEmpty(key.GetValue("ClientId").ToString()))
            {
                key.SetValue("ClientId", "00000000-0000-0000-0000-000000000000", RegistryValueKind.String);
            }
            var result = integrationApi.Login(usernameInput.Text.Trim(), passwordInput.Password.Trim(), new Guid(key.GetValue("ClientId").ToString()));

            if (result != null)
            {
                LoginSuccess(result.EventUser, result.EventPassword, result.EventSource, result.EventPort, result.EventVHost, result.EventUser, result.ExchangeTopic);
                notifyIcon.ContextMenuStrip.Items[0].Text = "Log ud";
                notifyIcon.ContextMenuStrip.Items[1].Visible = true;
                // A manual login always starts in automatic mode, whatever colour was pinned
                // before.
                ApplyStaticStatus(BusyLightStaticStatus.Automatic);
                SetCheckmark(BusyLightStaticStatus.Automatic);
                key.SetValue("status", "automatic", RegistryValueKind.String);
                loginErrorMessage.Text = "";
                loginError.Visibility = Visibility.Hidden;
            }
            else
            {
                loginErrorMessage.Text = "Fejl i log ind";
                loginError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens the title-specific site in the default browser. Setting e.Handled stops the
        /// mouse-down from bubbling to parent elements.
        /// </summary>
        private void ForgotPassword_MouseDown(object sender, MouseButtonEventArgs e)
        {
            switch (AssemblyTitle)
            {
                case "Zalmetro Busylight":
                    Process.Start("https://zalmetro.example");
                    break;
                case "MitTelreRix Busylight":
                    Process.Start("https://mit.telrerix.example");
                    break;
                default: //Brinotra Busylight
                    Process.Start("https://brinotra.example");
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Help_Click and Not_Customer follow the same pattern: the title picks a page, and
        /// Process.Start opens it through the shell.
        /// </summary>
        private void Help_Click(object sender, EventArgs e)
        {
            switch (AssemblyTitle)
            {
                case "Zalmetro Busylight":
                    Process.Start("https://zalmetro.example/#/settings?page=busylight");
                    break;
                case "MitTelreRix Busylight":
                    Process.Start("https://mit.telrerix.example/#/settings?page=busylight");
                    break;
                default: //Brinotra Busylight
                    Process.Start("https://brinotra.example/#/settings?page=busylight");
                    break;
            }
        }

        private void Not_Customer(object sender, EventArgs e)
        {
            switch (AssemblyTitle)
            {
                case "Zalmetro Busylight":
                    Process.Start("https://valvizo.example/bliv-kunde/");
                    break;
                case "MitTelreRix Busylight":
                    Process.Start("https://www.telrerix.example/di-tele//");
                    break;
                default: //Brinotra Busylight
                    Process.Start("https://midavel.example/busylight");
                    break;
            }
        }

        /// <summary>
        /// Looks for the newest settings file under the company-named LocalAppData folder. It
        /// collects each setting element's trimmed text in document order, copies the values into
        /// the registry and deletes the whole folder, so the import runs once.
        /// </summary>
        private void ReadAndRemoveOldFiles()
        {
            var companyPath = Assembly.GetEntryAssembly().Location;
            var info = FileVersionInfo.GetVersionInfo(companyPath);

            var user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Spaces and slashes in the company name become underscores. For example, a company
            // name of "A B/C" gives the folder name "A_B_C".
            var customerFolder = Path.Combine(user, info.CompanyName.Replace(' ', '_').Replace('/', '_'));

            if (!Directory.Exists(customerFolder))
            {
                return;
            }

            // Folders are ordered by last write time, newest first. The newest company subfolder,
            // then its newest subfolder, then the newest file in it is chosen.
            var lastWriteFolder = new DirectoryInfo(customerFolder)
                .GetDirectories()
                .OrderByDescending(d => d.LastWriteTimeUtc);

            if (lastWriteFolder == null)
            {
                return;
            }
            
            var lastWriteVersionFolder = new DirectoryInfo(lastWriteFolder.First().FullName)
                .GetDirectories()
                .OrderByDescending(d => d.LastWriteTimeUtc);

            var lastWriteUserFile = lastWriteVersionFolder.First().GetFiles()
                .OrderByDescending(d => d.LastWriteTimeUtc).First();

            var path = lastWriteUserFile.FullName;

            List<string> list = new List<string>();
            var reader = new StreamReader(path);

            // Each setting element is read whole with XNode.ReadFrom, and only its trimmed text
            // value is kept.
            using (XmlReader xml = XmlReader.Create(reader))
            {
                xml.MoveToContent();
                while (xml.Read())
                {
                    if (xml.NodeType == XmlNodeType.Element && xml.Name == "setting")
                    {
                        if (XNode.ReadFrom(xml) is XElement el)
                        {
                            list.Add(el.Value.Trim());
                        }
                    }
                }
            }

            reader.Close();

            // The registry is filled before the folder is deleted, so the imported values are
            // written before the source files are removed.
            PopulateRegistry(list);
            Directory.Delete(customerFolder, true);
        }

        /// <summary>
        /// Maps values by position only: indices 0 to 6 become accessToken, ClientId,
        /// busyLightVolume, refreshToken, username, employeeId and the encrypted password. The
        /// order of setting elements in the file decides which value lands where. An empty list
        /// writes nothing.
        /// </summary>
        public void PopulateRegistry(List<string> list)
        {
            if (list.Any())
            {
                key.SetValue("accessToken", list[0]);
                key.SetValue("ClientId", list[1]);
                key.SetValue("busyLightVolume", list[2]);
                key.SetValue("refreshToken", list[3]);
                key.SetValue("username", list[4]);
                key.SetValue("employeeId", list[5]);
                // The password is stored encrypted. AttemptToLogin reverses this with
                // DecryptPassword.
                key.SetValue("password", aesEncryptionUtility.EncryptPassword(list[6]));
            }
        }

        /// <summary>
        /// Interactive Microsoft sign-in. It gets a token, reads the profile id from the profile
        /// endpoint and passes it to AdLogin. On success it saves the Oid and ClientId for silent
        /// login next time. Any exception, such as a cancelled sign-in, is swallowed without a
        /// message.
        /// </summary>
        public async void AD_Login_Click(object sender, EventArgs e)
        { 
            if (key.GetValue("ClientId") == null || string.IsNullOrEmpty(key.GetValue("ClientId").ToString()))
            {
                key.SetValue("ClientId", "00000000-0000-0000-0000-000000000000", RegistryValueKind.String);
            }
            try
            {
                // Shows the MSAL sign-in prompt for the scopes above. Only the access token from
                // the result is used.
                var authResult = await PublicClientApp.AcquireTokenInteractive(_scopes).ExecuteAsync();
                var result = await GetHttpContentWithToken(graphAPIEndpoint, authResult.AccessToken);
                var clientId = new Guid(key.GetValue("ClientId").ToString());

                // A null response means the Microsoft account is not linked to a customer account.
                // The else branch explains this to the user.
                var response = integrationApi.AdLogin(result, clientId);
                
                if (response != null)
                {
                    // Saving the Oid and a parsable ClientId meets the conditions AttemptToLogin
                    // checks for object-id login.
                    key.SetValue("Oid", result);
                    key.SetValue("ClientId", clientId, RegistryValueKind.String);
                    key.SetValue("status", "automatic", RegistryValueKind.String);
                    ApplyStaticStatus(BusyLightStaticStatus.Automatic);
                    SetCheckmark(BusyLightStaticStatus.Automatic);
                    LoginSuccess(response.EventUser, response.EventPassword, response.EventSource, response.EventPort, response.EventVHost, response.EventUser, response.ExchangeTopic);
                    notifyIcon.ContextMenuStrip.Items[0].Text = "Log ud";
                    notifyIcon.ContextMenuStrip.Items[1].Visible = true;
                    loginErrorMessage.Text = "";
                    loginError.Visibility = Visibility.Hidden;
                }
                else
                {
                    // These defaults cover every title other than the two named cases, matching
                    // the default branches elsewhere.
                    var customerName = "Brinotra-bruger";
                    var customerUrl = "Brinotra.example";
                    switch (AssemblyTitle)
                    {
                        case "Zalmetro Busylight":
                            customerName = "Zalmetro-bruger";
                            customerUrl = "Zalmetro.example";
                            break;
                        case "MitTelreRix Busylight":
                            customerName = "MitTelreRix-bruger";
                            customerUrl = "Mit.telrerix.example";
                            break;
                    }
                    loginErrorMessage.Text = $"Du mangler at tilknytte din Microsoft-bruger til din {customerName}. Lav tilknytningen på {customerUrl}.";
                    loginError.Visibility = Visibility.Visible;
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Sends a GET with the bearer token and returns the Id field of the JSON reply. On any
        /// exception it returns the exception text instead of throwing, so the caller gets a string
        /// in every case.
        /// </summary>
        public async Task<string> GetHttpContentWithToken(string url, string token)
        {
            var httpClient = new HttpClient();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                //Add the token in Authorization header
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                // The body is deserialized into OAuthResponseModel, and only its Id is kept.
                return JsonConvert.DeserializeObject<OAuthResponseModel>(content).Id;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
    }
}
