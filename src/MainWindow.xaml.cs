/*
 * Runs the launcher window: it fetches the available build lists from a web server, signs the user
 * in through Patreon OAuth, unlocks paid build tiers by pledge amount, downloads and extracts
 * builds into a chosen folder, and launches installed ones. Sign-in is asynchronous.
 * StartAuthorization starts a one-second timer, then either trusts a recent stored token,
 * refreshes it, or opens the browser with a local listener whose callback GetUserData exchanges
 * the code. Each path ends by setting the static authorizationComplete flag, which the timer tick
 * polls before it loads pledge data and updates the buttons. Tokens, their receive time and the
 * output folder persist in application settings and are read by most methods. Downloads run one at
 * a time through WebClient, and the completion handler extracts the zip on a worker task, writes
 * the user ID into the build and refreshes the local build list.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace WildLifeLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 call used by the constructor to bring an already running launcher's window to the
        /// front.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Base URL for every server endpoint; each request appends a PHP script path and query
        /// string to it.
        /// </summary>
        public static string serverAddress = "https://builds.example";
        /// <summary>
        /// Patreon OAuth client ID placed into the browser authorization URL by GetNewToken.
        /// </summary>
        public static string clientID = "YOUR_PATREON_CLIENT_ID";

        /// <summary>
        /// Launcher version sent to getavailableversions.php, so the server can reply with an
        /// additionalMessage when an update is needed.
        /// </summary>
        public int version = 3;
        /// <summary>
        /// Local HTTP listener that receives the Patreon redirect; it is stopped on window close
        /// and before a new login so its port can be bound again.
        /// </summary>
        WebServer ws;
        /// <summary>
        /// Pledge amount in cents from getdata.php; OnAuthorizationComplete compares it with 1000
        /// and 2500 to unlock the tier buttons.
        /// </summary>
        public static int amountCents = 0;

        //For Download Progress Calculations
        DispatcherTimer authorizationTimer = new DispatcherTimer();
        /// <summary>
        /// Time and byte count of the last speed sample. A lastBytes of 0 marks the first progress
        /// event of a download, and DownloadComplete resets it.
        /// </summary>
        DateTime lastUpdate;
        long lastBytes = 0;
        /// <summary>
        /// Most recent speed text, kept between progress events so the label still shows a speed
        /// when fewer than 250 ms have passed.
        /// </summary>
        string lastSpeed = "";

        /// <summary>
        /// Static because the static web callback GetUserData and SetUserAuthorization set it. It
        /// turns true when any sign-in path ends, whether it succeeded or not, and click handlers
        /// check it to ignore input while signing in.
        /// </summary>
        public static bool authorizationComplete = false;
        /// <summary>
        /// Allows one download at a time; DownloadFile sets it and the end of DownloadComplete
        /// clears it.
        /// </summary>
        bool downloading = false;
        /// <summary>
        /// Client of the running download, kept so CancelDLButton_Click can cancel it.
        /// </summary>
        WebClient downloader = null;

        /// <summary>
        /// Patreon user ID from getdata.php, written into data.pak of each extracted build.
        /// </summary>
        public string userID = "";

        /// <summary>
        /// Foreground colors for active and inactive buttons; the hover logic also uses them on the
        /// login button.
        /// </summary>
        SolidColorBrush enabledBrush = new SolidColorBrush(Color.FromArgb(255, 222, 219, 199));
        SolidColorBrush disabledBrush = new SolidColorBrush(Color.FromArgb(255, 120, 120, 120));

        /// <summary>
        /// First port tried for the OAuth redirect listener. GetNewToken moves it through a fixed
        /// list on failure and sets it to 0 when none work. It is static since GetUserData sends it
        /// to the server with the code.
        /// </summary>
        private static int port = 8080;

        /// <summary>
        /// Sign-in starts only when a stored access token exists. Otherwise the user is treated as
        /// logged out, with the tier buttons disabled and only the public build reachable.
        /// </summary>
        public MainWindow()
        {
            // Single-instance check: with more than one process of this name, every such window is
            // brought forward and this new window closes.
            Process[] processes = Process.GetProcessesByName("WildLifeLauncher");
            if (processes.Length > 1)
            {
                foreach (Process p in processes)
                {
                    IntPtr h = p.MainWindowHandle;
                    SetForegroundWindow(h);
                }
                Close();
            }

            InitializeComponent();

            // Server versions load before sign-in starts, so the tier combo box selections exist
            // when OnAuthorizationComplete reads them.
            UpdateLocalBuildList();
            GetAvailableVersions();
            if (Properties.Settings.Default.lastAccessToken.Length > 0)
            {
                StartAuthorization();
            }
            else
            {
                LoginoutButton.IsEnabled = true;
                // No sign-in is pending, so the flag is set at once and the hover and click
                // handlers act.
                authorizationComplete = true;

                BuildButtonTen.IsEnabled = false;
                BuildButtonTen.Foreground = disabledBrush;
                BuildButtonTest.IsEnabled = false;
                BuildButtonTest.Foreground = disabledBrush;

                BuildLabel2.Content = "Please log in to access builds";
                BuildLabel3.Content = "Please log in to access builds";
                TierTwoBuildVersionsComboBox.Visibility = Visibility.Collapsed;
                TestBuildVersionsComboBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills the three build combo boxes from the server's JSON, selects the first entry of
        /// each, and enables the public button only when public versions exist. Any network or
        /// parsing failure, including a missing array in the reply, is shown in a message box.
        /// </summary>
        void GetAvailableVersions()
        {
            try
            {
                string content = GET(serverAddress + "/getavailableversions.php?version=" + version);
                AvailableVersions availableVersions = JsonConvert.DeserializeObject<AvailableVersions>(content);
                PublicBuildVersionsComboBox.ItemsSource = availableVersions.publicBuildVersions;
                TierTwoBuildVersionsComboBox.ItemsSource = availableVersions.tiertwoBuildVersions;
                TestBuildVersionsComboBox.ItemsSource = availableVersions.testBuildVersions;

                // An index of -1 clears the selection for an empty list; OnAuthorizationComplete
                // then keeps that tier's button disabled.
                PublicBuildVersionsComboBox.SelectedIndex = availableVersions.publicBuildVersions.Length > 0 ? 0 : -1;
                TierTwoBuildVersionsComboBox.SelectedIndex = availableVersions.tiertwoBuildVersions.Length > 0 ? 0 : -1;
                TestBuildVersionsComboBox.SelectedIndex = availableVersions.testBuildVersions.Length > 0 ? 0 : -1;

                BuildButtonPublic.IsEnabled = availableVersions.publicBuildVersions.Length > 0;
                BuildButtonPublic.Foreground = availableVersions.publicBuildVersions.Length > 0 ? enabledBrush : disabledBrush;
                PublicBuildVersionsComboBox.Visibility = availableVersions.publicBuildVersions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

                // The server uses this field to ask for a launcher update; null or empty means no
                // notice.
                if (availableVersions.additionalMessage != null && availableVersions.additionalMessage != "")
                {
                    MessageBox.Show(availableVersions.additionalMessage, "Update required", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Starts sign-in: it clears the flag, starts a one-second poll of
        /// CheckAuthorizationComplete and shows the loading bars. It then runs AuthorizeClient,
        /// which may finish at once or only after the browser redirect.
        /// </summary>
        void StartAuthorization()
        {
            authorizationComplete = false;
            // Removing before adding keeps exactly one handler when sign-in is started again after
            // logout.
            authorizationTimer.Tick -= CheckAuthorizationComplete;
            authorizationTimer.Tick += CheckAuthorizationComplete;
            authorizationTimer.Interval = new TimeSpan(0, 0, 1);
            authorizationTimer.Start();

            BuildButtonTen.IsEnabled = true;
            BuildButtonTen.Foreground = enabledBrush;
            BuildButtonTest.IsEnabled = true;
            BuildButtonTest.Foreground = enabledBrush;
            LoadingBar2.Visibility = Visibility.Visible;
            LoadingBar3.Visibility = Visibility.Visible;

            AuthorizeClient();
        }

        /// <summary>
        /// Chooses the sign-in path. A stored token received less than 30 days ago is used as is,
        /// an older one is refreshed through the server, and with no token a browser login starts.
        /// Example: a token saved 31 days ago gives Days = 31, so RefreshUserToken runs.
        /// </summary>
        private void AuthorizeClient()
        {
            if (Properties.Settings.Default.lastAccessToken.Length > 0)
            {
                if ((DateTime.Now - Properties.Settings.Default.lastTokenTimeReceived).Days < 30)
                {
                    authorizationComplete = true;
                }
                else
                {
                    RefreshUserToken();
                }
            }
            else
            {
                GetNewToken();
            }
        }

        /// <summary>
        /// Reports whether no active TCP connection on this machine uses the given local port,
        /// showing the result in a message box before returning it.
        /// </summary>
        bool IsPortAvailable(int port)
        {
            bool isAvailable = true;

            // Evaluate current system tcp connections. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list, and if our port we would like to use
            // in our TcpClient is occupied, we will set isAvailable to false.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            System.Net.NetworkInformation.TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            foreach (System.Net.NetworkInformation.TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            MessageBox.Show("Available: " + isAvailable.ToString());
            return isAvailable;
        }

        //Patreon connection stuff
        void GetNewToken()
        {
            // Port 0 means every listener port has already failed, so login cannot receive the
            // redirect.
            if (port == 0)
            {
                MessageBox.Show("Failed to start WebServer for Patron response on ports 8080, 8521, 9371, 25887 and 36826. Please ensure that at least one of these ports is free or Patreon Login will fail!");
                return;
            }

            try
            {
                // The listener, given GetUserData as its handler, must be running before the
                // browser opens, since Patreon redirects to this local URL with the code.
                ws = new WebServer(GetUserData, "http://localhost:" + port + "/authorizepatreon/");
                ws.Run();
            }
            catch (Exception)
            {
                // Each failure moves to the next port and retries recursively: 8080, 8521, 9371,
                // 25887, 36826, then 0. The checks run from the last port to the first so that the
                // value set in one branch cannot match a later check in the same frame; for
                // example, a failure on 8080 reaches only the final branch.
                if (port == 36826)
                {
                    port = 0;
                    GetNewToken();
                }
                if (port == 25887)
                {
                    port = 36826;
                    GetNewToken();
                }
                if (port == 9371)
                {
                    port = 25887;
                    GetNewToken();
                }
                if (port == 8521)
                {
                    port = 9371;
                    GetNewToken();
                }
                if (port == 8080)
                {
                    port = 8521;
                    GetNewToken();
                }
                // Returning here keeps a failed attempt from opening the browser; a successful
                // recursive call has already opened it.
                return;
            }

            // Opens the default browser at Patreon's authorization page, with the redirect
            // pointing at the port that bound.
            Process.Start("https://www.patreon.com/oauth2/authorize?response_type=code&client_id=" + clientID + "&redirect_uri=http://localhost:" + port + "/authorizepatreon/");
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens through the server. On failure the
        /// error is shown and the flag is set, so the poll ends and goes on with the old stored
        /// token.
        /// </summary>
        void RefreshUserToken()
        {
            try
            {
                var content = GET(serverAddress + "/refreshaccesstoken.php?code=" + Uri.EscapeDataString(Properties.Settings.Default.lastRefreshToken));
                Access access = JsonConvert.DeserializeObject<Access>(content);
                SetUserAuthorization(access);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                authorizationComplete = true;
            }
        }

        /// <summary>
        /// Persists both tokens and the time they were received, which AuthorizeClient uses for its
        /// 30-day check. A null Access only ends the wait and leaves the stored values. Null token
        /// fields are saved as empty strings, so an empty Access, as Logout passes, clears the
        /// login.
        /// </summary>
        private static void SetUserAuthorization(Access access)
        {
            if (access == null)
            {
                authorizationComplete = true;
                return;
            }

            Properties.Settings.Default.lastAccessToken = access.access_token ?? "";
            Properties.Settings.Default.lastRefreshToken = access.refresh_token ?? "";
            Properties.Settings.Default.lastTokenTimeReceived = DateTime.Now;
            Properties.Settings.Default.Save();

            authorizationComplete = true;
        }

        /// <summary>
        /// Callback for the local listener: it takes the OAuth code from the redirect's query
        /// string and has the server exchange it, passing the port that formed the redirect URI. It
        /// stores the result and returns an HTML page for the browser tab. Without a code, the wait
        /// ends with no token change.
        /// </summary>
        public static string GetUserData(HttpListenerRequest request)
        {
            string incomingCode = request.QueryString["code"];
            if (incomingCode != null)
            {
                Access access = new Access();
                try
                {
                    access = JsonConvert.DeserializeObject<Access>(GET(serverAddress + "/getaccesstoken.php?code=" + Uri.EscapeDataString(incomingCode) + "&port=" + port));
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    // access is still the empty object made above, so a failed exchange clears the
                    // stored tokens and logs the user out.
                    SetUserAuthorization(access);
                    return string.Format("<HTML><BODY><h1>{0}</h1>{1}</BODY></HTML>", "Authorization failed!", "Please try again");
                }

                SetUserAuthorization(access);
                return string.Format("<HTML><BODY><h1>{0}</h1>{1}</BODY></HTML>", "Authorization successful!", "You can close this tab and continue in the Launcher");
            }

            authorizationComplete = true;
            return string.Format("<HTML><BODY><h1>{0}</h1>{1}</BODY></HTML>", "Authorization failed!", "Please try again");
        }

        /// <summary>
        /// Timer tick that waits for authorizationComplete, then stops polling. A stored token
        /// means the user is logged in, so pledge data is loaded and the buttons are updated;
        /// otherwise the logged-out state is shown.
        /// </summary>
        void CheckAuthorizationComplete(object sender, EventArgs e)
        {
            if (!authorizationComplete)
                return;

            authorizationTimer.Stop();

            if (Properties.Settings.Default.lastAccessToken.Length > 0)
            {
                GetData();
                OnAuthorizationComplete();
            }
            else
            {
                BuildButtonTen.IsEnabled = false;
                BuildButtonTen.Foreground = disabledBrush;
                BuildButtonTest.IsEnabled = false;
                BuildButtonTest.Foreground = disabledBrush;

                BuildLabel2.Content = "Please log in to access builds";
                BuildLabel3.Content = "Please log in to access builds";
                TierTwoBuildVersionsComboBox.Visibility = Visibility.Collapsed;
                TestBuildVersionsComboBox.Visibility = Visibility.Collapsed;

                LoadingBar2.Visibility = Visibility.Collapsed;
                LoadingBar3.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads the user ID and pledge cents from the server with the access token. On error the
        /// previous values stay and the user is asked to log in again.
        /// </summary>
        void GetData()
        {
            try
            {
                ReturnData returnData = JsonConvert.DeserializeObject<ReturnData>(GET(serverAddress + "/getdata.php?code=" + Uri.EscapeDataString(Properties.Settings.Default.lastAccessToken)));
                amountCents = returnData.cents;
                userID = returnData.userID;
            }
            catch (Exception)
            {
                MessageBox.Show("Error while trying to get Patreon data\nYou might need to re-login");
            }

            authorizationComplete = true;
        }

        /// <summary>
        /// Applies the pledge thresholds: 1000 cents unlocks the tier-two button and 2500 the test
        /// button, each only when its list has a selection. Example: amountCents = 1500 enables
        /// BuildButtonTen, disables BuildButtonTest and sets BuildLabel3 to the 25$ message.
        /// </summary>
        void OnAuthorizationComplete()
        {
            if (amountCents >= 1000)
            {
                BuildButtonTen.IsEnabled = TierTwoBuildVersionsComboBox.SelectedIndex >= 0;
                BuildButtonTen.Foreground = BuildButtonTen.IsEnabled ? enabledBrush : disabledBrush;
            }
            else
            {
                BuildButtonTen.IsEnabled = false;
                BuildButtonTen.Foreground = disabledBrush;
            }

            if (amountCents >= 2500)
            {
                BuildButtonTest.IsEnabled = TestBuildVersionsComboBox.SelectedIndex >= 0;
                BuildButtonTest.Foreground = BuildButtonTest.IsEnabled ? enabledBrush : disabledBrush;
            }
            else
            {
                BuildButtonTest.IsEnabled = false;
                BuildButtonTest.Foreground = disabledBrush;
            }

            LoadingBar2.Visibility = Visibility.Collapsed;
            LoadingBar3.Visibility = Visibility.Collapsed;

            BuildLabel2.Content = amountCents < 1000 ? "Purchase the 10$ tier or higher to access this build" : "";
            BuildLabel3.Content = amountCents < 2500 ? "Purchase the 25$ tier or higher to access this build" : "";
            TierTwoBuildVersionsComboBox.Visibility = amountCents < 1000 ? Visibility.Collapsed : (TierTwoBuildVersionsComboBox.SelectedIndex < 0 ? Visibility.Collapsed : Visibility.Visible);
            TestBuildVersionsComboBox.Visibility = amountCents < 2500 ? Visibility.Collapsed : (TestBuildVersionsComboBox.SelectedIndex < 0 ? Visibility.Collapsed : Visibility.Visible);

            // Reached only with a stored token, so the button now offers logout.
            LoginoutButton.IsEnabled = true;
            LoginoutButton.Content = "Logout";
        }

        //BuildInteractions
        private void BuildButtonPublic_Click(object sender, RoutedEventArgs e)
        {
            // The hover handler sets this text on a disabled button, so a click here opens Patreon
            // instead of downloading.
            if (BuildButtonPublic.Content.ToString() == "Visit Patreon")
            {
                Process.Start("https://www.patreon.com/join/creator");
            }
            else
            {
                // buildversion is the combo box index, not the version text, so it relies on the
                // order of the list from getavailableversions.php. The token is empty for users
                // who are not logged in.
                DownloadFile(serverAddress + "/downloadbuild.php?buildcode=public" + "&buildversion=" + PublicBuildVersionsComboBox.SelectedIndex + "&code=" + Uri.EscapeDataString(Properties.Settings.Default.lastAccessToken));
            }
        }

        private void BuildButtonTen_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks during sign-in, and clicks on a disabled button that the hover logic
            // has not turned into a Patreon link.
            if (!authorizationComplete)
                return;

            if (!BuildButtonTen.IsEnabled)
                return;

            if (BuildButtonTen.Content.ToString() == "Visit Patreon")
            {
                Process.Start("https://www.patreon.com/join/creator/checkout?rid=480747");
            }
            else
            {
                // The access token is sent so the server can match the request to the user; the
                // index works as for the public build.
                DownloadFile(serverAddress + "/downloadbuild.php?buildcode=tiertwo" + "&buildversion=" + TierTwoBuildVersionsComboBox.SelectedIndex + "&code=" + Uri.EscapeDataString(Properties.Settings.Default.lastAccessToken));
            }
        }

        private void BuildButtonTest_Click(object sender, RoutedEventArgs e)
        {
            if (!authorizationComplete)
                return;

            if (!BuildButtonTest.IsEnabled)
                return;

            if (BuildButtonTest.Content.ToString() == "Visit Patreon")
            {
                Process.Start("https://www.patreon.com/join/creator/checkout?rid=480748");
            }
            else
            {
                DownloadFile(serverAddress + "/downloadbuild.php?buildcode=test" + "&buildversion=" + TestBuildVersionsComboBox.SelectedIndex + "&code=" + Uri.EscapeDataString(Properties.Settings.Default.lastAccessToken));
            }
        }

        //Download Things
        void DownloadFile(string link)
        {
            // Only one download runs at a time, since the progress state and the zip path are
            // shared.
            if (downloading)
            {
                MessageBox.Show("A download is already running, please wait until it has finished");
                return;
            }

            // Asks for a folder when none is stored or the stored one no longer exists. If the
            // dialog is cancelled, the check below fails and no download starts.
            if (Properties.Settings.Default.lastOutputPath.Length < 1 || !Directory.Exists(Properties.Settings.Default.lastOutputPath))
            {
                GetNewOutputPath();
            }

            if (Directory.Exists(Properties.Settings.Default.lastOutputPath))
            {
                using (WebClient client = new WebClient())
                {
                    downloading = true;
                    SetDownloadPathButton.Opacity = 0.25;
                    DLProgressBar.Visibility = Visibility.Visible;
                    // The progress and completion handlers update the UI and run extraction. The
                    // zip always goes to the same name in the output folder, so each download
                    // replaces the previous file.
                    client.DownloadProgressChanged += DownloadProgressChanged;
                    client.DownloadFileCompleted += DownloadComplete;
                    client.DownloadFileAsync(new Uri(link), Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip");
                    CancelDLButton.Visibility = Visibility.Visible;
                    downloader = client;
                }
            }
            else
            {
                MessageBox.Show("Invalid path detected");
            }
        }

        /// <summary>
        /// Shows a folder picker and saves the chosen path; cancelling keeps the previous value.
        /// </summary>
        void GetNewOutputPath()
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    Properties.Settings.Default.lastOutputPath = fbd.SelectedPath;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// The progress bar gets the percentage, and the label gets the sizes and speed from
        /// GetDownloadProgressLabel.
        /// </summary>
        void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DLProgressBar.Value = e.ProgressPercentage;
            DLLabel.Content = GetDownloadProgressLabel(e.BytesReceived, e.TotalBytesToReceive);
        }

        /// <summary>
        /// Runs when the download ends. A failure is shown unless it was cancelled, and a cancelled
        /// download's partial zip is deleted. A completed zip is extracted off the UI thread,
        /// tagged with the user ID and removed. State is reset at the end in every case so a new
        /// download can start.
        /// </summary>
        async void DownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            CancelDLButton.Visibility = Visibility.Collapsed;

            if (e.Error != null)
            {
                if (!e.Cancelled)
                    MessageBox.Show(e.Error.Message);
                else if (File.Exists(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip"))
                    File.Delete(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip");
            }
            else
            {
                try
                {
                    if (File.Exists(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip"))
                    {
                        DLProgressBar.IsIndeterminate = true;
                        SetDownloadPathButton.Opacity = 1;
                        DLLabel.Content = "Extracting...";
                        // Set inside the task and read after it, to find the extracted build for
                        // the XInput copy.
                        string firstEntryName = "";
                        await Task.Run(() =>
                        {
                            using (var archive = System.IO.Compression.ZipFile.OpenRead(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip"))
                            {
                                // The first archive entry is taken as the build's top folder. An
                                // existing folder of that name is deleted because
                                // ExtractToDirectory throws when a target file already exists.
                                firstEntryName = archive.Entries[0].ToString();
                                if (Directory.Exists(Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName))
                                {
                                    DeleteDirectory(Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName);
                                }
                            }
                            System.IO.Compression.ZipFile.ExtractToDirectory(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip", Properties.Settings.Default.lastOutputPath);
                            // Packaged builds use WindowsNoEditor and others use Windows. data.pak
                            // goes into whichever Paks folder exists, and nothing is written if
                            // neither does.
                            string path = Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName + "\\WindowsNoEditor\\WildLifeC\\Content\\Paks";
                            if (Directory.Exists(path))
                            {
                                StreamWriter sw = File.CreateText(path + @"\data.pak");
                                sw.WriteLine(userID);
                                sw.Close();
                            }
                            else
                            {
                                path = Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName + "\\Windows\\WildLifeC\\Content\\Paks";
                                if (Directory.Exists(path))
                                {
                                    StreamWriter sw = File.CreateText(path + @"\data.pak");
                                    sw.WriteLine(userID);
                                    sw.Close();
                                }
                            }
                        });
                        File.Delete(Properties.Settings.Default.lastOutputPath + "\\WildLifeBuild.zip");
                        // When XInput1_4.dll is missing from System32, the user can copy
                        // XInput1_3.dll next to the game under the 1.4 name, trying the same two
                        // layout folders in the same order as above.
                        if (!File.Exists("C:/Windows/System32/XInput1_4.dll"))
                        {
                            if (MessageBox.Show("XInput1_4.dll not found on your system.\nThis could be due to an older version of Windows.\nAttempt to fix this problem?", "XInput 1.4 not found", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                            {
                                if (!File.Exists("C:/Windows/System32/XInput1_3.dll"))
                                {
                                    MessageBox.Show("Failed to fix the problem", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else
                                {
                                    string path = Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName + "\\WindowsNoEditor\\";
                                    if (Directory.Exists(path))
                                    {
                                        File.Copy("C:/Windows/System32/XInput1_3.dll", path + "XInput1_4.dll");
                                    }
                                    else
                                    {
                                        path = Properties.Settings.Default.lastOutputPath + "\\" + firstEntryName + "\\Windows\\";
                                        if (Directory.Exists(path))
                                        {
                                            File.Copy("C:/Windows/System32/XInput1_3.dll", path + "XInput1_4.dll");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            // Reset in every outcome; lastBytes = 0 lets the next download start a new speed
            // baseline.
            DLProgressBar.Visibility = Visibility.Hidden;
            DLProgressBar.IsIndeterminate = false;
            DLProgressBar.Value = 0;
            DLLabel.Content = "Done";
            lastSpeed = "";
            lastBytes = 0;
            downloading = false;
            // Refreshes the launch list so a new build shows up at once.
            UpdateLocalBuildList();
        }

        /// <summary>
        /// Deletes a folder tree. Attributes are set to Normal first so read-only files can be
        /// deleted, subfolders are removed recursively, and the folder, now empty, is deleted
        /// non-recursively.
        /// </summary>
        public static void DeleteDirectory(string targetDir)
        {
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(targetDir, false);
        }

        /// <summary>
        /// Builds "received/total @ speed" text, and the first call of a download only records a
        /// baseline and returns empty. The unit is picked from the total: 5,000,000 bytes is at
        /// least 1,048,576 and below 1,073,741,824, so 2,500,000 received shows "2.5MB/5.0MB".
        /// </summary>
        string GetDownloadProgressLabel(long currentBytes, long totalBytes)
        {
            if (lastBytes == 0)
            {
                lastUpdate = DateTime.Now;
                lastBytes = currentBytes;
                return "";
            }

            string text = "";

            long KB = 1024;
            long MB = 1048576;
            long GB = 1073741824;

            if (totalBytes < KB)
            {
                text += currentBytes.ToString() + "B/" + totalBytes.ToString() + "B";
            }
            else if (totalBytes < MB)
            {
                text += ((float)currentBytes / 1000).ToString("0.0") + "KB/" + ((float)totalBytes / 1000).ToString("0.0") + "KB";
            }
            else if (totalBytes < GB)
            {
                text += ((float)currentBytes / 1000000).ToString("0.0") + "MB/" + ((float)totalBytes / 1000000).ToString("0.0") + "MB";
            }
            else
            {
                text += ((float)currentBytes / 1000000000).ToString("0.0") + "GB/" + ((float)totalBytes / 1000000000).ToString("0.0") + "GB";
            }

            DateTime updateMoment = DateTime.Now;
            TimeSpan dt = updateMoment - lastUpdate;
            // The speed is recomputed at most every 250 ms, and in between the previous lastSpeed
            // is reused. Example: 500,000 new bytes over 500 ms gives 500000 / 500 * 1000 =
            // 1,000,000 B/s, which is below 1,048,576, so the label shows "1000.0KB/s".
            if (dt.TotalMilliseconds > 250)
            {
                long BpS = (currentBytes - lastBytes) / (long)dt.TotalMilliseconds * 1000;
                lastBytes = currentBytes;
                lastUpdate = updateMoment;

                if (BpS < KB)
                {
                    lastSpeed = BpS.ToString() + "B/s";
                }
                else if (BpS < MB)
                {
                    lastSpeed = ((float)BpS / 1000).ToString("0.0") + "KB/s";
                }
                else if (BpS < GB)
                {
                    lastSpeed = ((float)BpS / 1000000).ToString("0.0") + "MB/s";
                }
                else
                {
                    lastSpeed = ((float)BpS / 1000000000).ToString("0.0") + "GB/s";
                }
            }

            if (lastSpeed != "")
                text += " @ " + lastSpeed;

            return text;
        }

        //General things
        private static string GET(string url)
        {
            // Blocking HTTP GET that returns the body as text. Request errors, such as an error
            // status, throw to the caller, and every caller catches and reports them.
            string content = "";
            var request = WebRequest.Create(url);
            using (var response = request.GetResponse())
            using (Stream dataStream = response.GetResponseStream())
            {
                content = new StreamReader(dataStream).ReadToEnd();
            }

            return content;
        }

        /// <summary>
        /// Stops the redirect listener when the window closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ws != null)
                ws.Stop();
        }

        private void LoginoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click during sign-in; the button text decides between a new login and a
            // logout.
            if (!authorizationComplete)
                return;

            if (!LoginoutButton.IsEnabled)
                return;

            if (LoginoutButton.Content.ToString() == "Login")
            {
                // Stops the previous listener so GetNewToken can bind its port again.
                if (ws != null)
                    ws.Stop();
                StartAuthorization();

            }
            else if (LoginoutButton.Content.ToString() == "Logout")
            {
                Logout();
            }
        }

        /// <summary>
        /// Clears the stored tokens through SetUserAuthorization and restores the logged-out UI;
        /// amountCents and userID keep their values until the next GetData.
        /// </summary>
        void Logout()
        {
            SetUserAuthorization(new Access());
            BuildButtonTen.IsEnabled = false;
            BuildButtonTen.Foreground = disabledBrush;
            BuildButtonTest.IsEnabled = false;
            BuildButtonTest.Foreground = disabledBrush;

            BuildLabel2.Content = "Please log in to access builds";
            BuildLabel3.Content = "Please log in to access builds";
            TierTwoBuildVersionsComboBox.Visibility = Visibility.Collapsed;
            TestBuildVersionsComboBox.Visibility = Visibility.Collapsed;
            LoginoutButton.Content = "Login";
        }

        //Button Hover animation
        private void BuildButtonPublic_MouseEnter(object sender, MouseEventArgs e)
        {
            TransformToMouseOverButton(BuildButtonPublic);
        }

        private void BuildButtonTen_MouseEnter(object sender, MouseEventArgs e)
        {
            TransformToMouseOverButton(BuildButtonTen);
        }

        private void BuildButtonTest_MouseEnter(object sender, MouseEventArgs e)
        {
            TransformToMouseOverButton(BuildButtonTest);
        }

        private void BuildButtonPublic_MouseLeave(object sender, MouseEventArgs e)
        {
            TransformButtonBack(BuildButtonPublic, "Public Build");
        }

        private void BuildButtonTen_MouseLeave(object sender, MouseEventArgs e)
        {
            TransformButtonBack(BuildButtonTen, "10$ Build");
        }

        private void BuildButtonTest_MouseLeave(object sender, MouseEventArgs e)
        {
            TransformButtonBack(BuildButtonTest, "25$ Test Build");
        }

        /// <summary>
        /// After sign-in, hovering a disabled tier button enables it with "Visit Patreon" so a
        /// click reaches its handler, while an enabled one shows "Download!". During sign-in
        /// nothing changes.
        /// </summary>
        void TransformToMouseOverButton(System.Windows.Controls.Button target)
        {
            if (!target.IsEnabled && authorizationComplete)
            {
                target.IsEnabled = true;
                target.Foreground = enabledBrush;
                target.Content = "Visit Patreon";
            }
            else if (authorizationComplete)
            {
                target.Content = "Download!";
            }
        }

        /// <summary>
        /// Undoes the hover: a "Visit Patreon" button is disabled again, and each changed button
        /// gets its label back; any other text is left alone.
        /// </summary>
        void TransformButtonBack(System.Windows.Controls.Button target, string text)
        {
            if (target.Content.ToString() == "Visit Patreon")
            {
                target.IsEnabled = false;
                target.Foreground = disabledBrush;
                target.Content = text;
            }
            else if (target.Content.ToString() == "Download!")
            {
                target.Content = text;
            }
        }

        /// <summary>
        /// Launches the selected local build, trying the WindowsNoEditor executable first and then
        /// the Windows one; nothing happens if neither exists.
        /// </summary>
        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            if (Properties.Settings.Default.lastOutputPath.Length > 0 && LocalBuildsComboBox.SelectedIndex != -1)
            {
                string exePath = Properties.Settings.Default.lastOutputPath + "\\" + LocalBuildsComboBox.SelectedItem.ToString() + "/WindowsNoEditor/WildLifeC.exe";
                if (File.Exists(exePath))
                {
                    Process.Start(exePath);
                }
                else
                {
                    exePath = Properties.Settings.Default.lastOutputPath + "\\" + LocalBuildsComboBox.SelectedItem.ToString() + "/Windows/WildLifeC.exe";
                    if (File.Exists(exePath))
                    {
                        Process.Start(exePath);
                    }
                }
            }
        }

        /// <summary>
        /// downloader is set by the first download, and this button is shown only while a download
        /// runs. A cancellation ends in DownloadComplete, which deletes the partial zip.
        /// </summary>
        private void CancelDLButton_Click(object sender, RoutedEventArgs e)
        {
            if (downloader.IsBusy)
                downloader.CancelAsync();
            SetDownloadPathButton.Opacity = 1;
        }

        /// <summary>
        /// Lists the subfolders of the output folder that hold the game executable in either
        /// layout, sorted in reverse order, and selects the first. Example: folders "1.1" and "1.2"
        /// sort ascending and are then reversed, so "1.2" is selected. A missing output folder
        /// disables launch.
        /// </summary>
        void UpdateLocalBuildList()
        {
            if (!Directory.Exists(Properties.Settings.Default.lastOutputPath))
            {
                LaunchButton.IsEnabled = false;
                return;
            }

            string[] folders = Directory.GetDirectories(Properties.Settings.Default.lastOutputPath);
            List<string> computed = new List<string>();

            foreach (string folder in folders)
            {
                if (File.Exists(folder + "/WindowsNoEditor/WildLifeC.exe")) //Normal Windows Build
                {
                    computed.Add(Path.GetFileName(folder));
                }
                if (File.Exists(folder + "/Windows/WildLifeC.exe")) //Debug Windows Build
                {
                    computed.Add(Path.GetFileName(folder));
                }
            }

            folders = computed.ToArray();
            Array.Sort(folders, StringComparer.CurrentCulture);
            Array.Reverse(folders);
            LocalBuildsComboBox.ItemsSource = folders;
            LocalBuildsComboBox.SelectedIndex = folders.Length > 0 ? 0 : -1;
            LaunchButton.IsEnabled = folders.Length > 0;
        }

        /// <summary>
        /// Lets the user pick a new output folder and reloads the installed builds from it.
        /// </summary>
        private void SetDownloadPathButton_Click(object sender, RoutedEventArgs e)
        {
            if (!SetDownloadPathButton.IsEnabled)
                return;

            GetNewOutputPath();
            UpdateLocalBuildList();
        }

        /// <summary>
        /// Opens the output folder in the shell when it exists.
        /// </summary>
        private void ShowDownloadPathButton_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(Properties.Settings.Default.lastOutputPath))
                Process.Start(Properties.Settings.Default.lastOutputPath);
        }

        private void LoginoutButton_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateLoginOutButtonTextColor();
        }

        private void LoginoutButton_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateLoginOutButtonTextColor();
        }
        /// <summary>
        /// Highlights the login button text while the mouse is over it.
        /// </summary>
        void UpdateLoginOutButtonTextColor()
        {
            LoginoutButton.Foreground = LoginoutButton.IsMouseOver ? enabledBrush : disabledBrush;
        }
    }
}
