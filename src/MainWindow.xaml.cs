/*
 * Watches the local process list for a fixed set of names and reports the result to a web
 * endpoint, while showing the status in the window and through tray balloon tips. The constructor
 * reads optional command-line overrides, fetches a JSON document and compares its "version" field
 * with the local version. Only on a match does it start the background loop, `checker`. That loop
 * scans processes, posts the status through `sendWithTimeOut`, `sendStatus` and `Request`, and
 * marshals every control update to the UI thread through the dispatcher. Minimizing hides the
 * window and shows the tray icon, and clicking the icon restores the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;

namespace AntiRTA
{
    public partial class MainWindow : Window
    {
        // Settings
        string URL = "https://assets.sydaria.example/SydaRia.json";
        /// <summary>
        /// Milliseconds. It sets both the minimum period of one scan-and-report cycle and the
        /// timeout of each status POST.
        /// </summary>
        int Frequency = 15000;

        /// <summary>
        /// Written only by the checker thread and recomputed from false on each pass.
        /// </summary>
        private bool isCheating = false;
        string version = "3";

        /// <summary>
        /// Starts true, so a first pass that finds no match changes the UI to "not detected". A
        /// first pass that finds a match leaves the UI unchanged.
        /// </summary>
        bool lastisCheating = true;

        /// <summary>
        /// Element 0 is the program path, so option names and values are found from element 1
        /// onward.
        /// </summary>
        string[] args = Environment.GetCommandLineArgs();

        /// <summary>
        /// Matched exactly against process names as `Process.GetProcessesByName` reports them,
        /// without the ".exe" extension.
        /// </summary>
        string[] processes = { "AmericasCardroom", "GGPoker", "GGnet", "GGNetwork", "Bovada", "Ignition", "IDNPoker", "Winamex", "Partypoker", "Paiwangluo", "Winningpoker", "888", "888poker", "Ipoker", "chico", "chicopoker", "unibet", "pokerstars", "ignitioncasino", "betonline", "tigergaming", "PartyGaming", "Lobby", "GameClient", "PokerKing", "BlackChipPoker", "TruePoker", "PokerHost", "Full10poker", "Winamax Poker", "Bluestacks", "ldplayer", "nox", "memu" };

        private System.Windows.Forms.NotifyIcon m_notifyIcon;
        bool minimized = false;
        bool isSameVersion = true;
        /// <summary>
        /// Set to true after the first report, so the first report is sent without the periodic
        /// wait.
        /// </summary>
        bool start = false;
        /// <summary>
        /// Holds the last non-minimized state, which a tray click restores.
        /// </summary>
        private WindowState m_storedWindowState = WindowState.Normal;

        string site = "https://www.sydaria.example";

        public MainWindow()
        {
            InitializeComponent();
            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            m_notifyIcon.BalloonTipTitle = "GTOCheck";
            m_notifyIcon.Text = "GTOCheck";
            m_notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            m_notifyIcon.Click += new System.EventHandler(m_notifyIcon_Click);

            // Each returns the argument after the option, for example "--url X" gives X. It
            // returns null when the option is absent or is the last argument.
            string cliVersion = getCLIParam("--version");
            string cliURL = getCLIParam("--url");

            if (cliVersion != null)
            {
                version = cliVersion;
            }

            if (cliURL != null)
            {
                URL = cliURL;
            }

            // Runs synchronously during construction. A network failure returns null, which leaves
            // isSameVersion true, so the checker still starts.
            string serverParams = getServerParams();
            if (serverParams != null)
            {
                // Plain string equality: local "3" against a server value of "4", or a missing
                // field, gives false, and no checker thread is started.
                isSameVersion = version.Equals((string)Newtonsoft.Json.Linq.JObject.Parse(serverParams)["version"]);
            }

            if (isSameVersion)
            {
                Thread Checker = new Thread(new ThreadStart(checker));
                Checker.Start();
            }
            else
            {
                // Only rewrites the button. Clicking it then opens the cheatcheck page instead of
                // the dashboard.
                Application.Current.Dispatcher.BeginInvoke(
                  System.Windows.Threading.DispatcherPriority.Normal,
                  new Action(
                    delegate ()
                    {
                        mainButton.Content = "New version available";
                        mainButton.Width = 200;
                        mainButton.Margin = new Thickness(140, 150, 0, 0);
                    }));
            }

        }
        string getServerParams()
        {
            // Uses the URL as set in the constructor, including any --url override.
            WebRequest request = WebRequest.Create(URL);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Method = "GET";
            return Request(request);
        }

        void showNotification(string message, int seconds)
        {
            // Balloon tips appear only while the window is minimized to the tray.
            if (minimized)
            {
                m_notifyIcon.BalloonTipText = message;
                if (m_notifyIcon != null)
                {
                    // The value is passed to `ShowBalloonTip` as its timeout in milliseconds.
                    m_notifyIcon.ShowBalloonTip(seconds);
                }
            }
        }

        /// <summary>
        /// Repeats the POST with no pause until `sendStatus` succeeds, then sleeps out the rest of
        /// the period. With a 15000 ms period and a send that took 3000 ms, it sleeps 12000 ms. A
        /// send over 15000 ms causes no sleep, and a period of 0 never sleeps.
        /// </summary>
        void sendWithTimeOut(bool isCheating, int timeOutMillis)
        {
            Stopwatch timer = Stopwatch.StartNew();
            for (bool done = false; !done; done = sendStatus(isCheating))
                ;
            timer.Stop();

            if (timer.ElapsedMilliseconds < timeOutMillis)
            {
                Thread.Sleep((int)(timeOutMillis - timer.ElapsedMilliseconds));
            }
        }

        void checker()
        {
            while (true)
            {
                isCheating = false;
                // Any single matching process marks the pass as detected. The loop does not stop
                // early.
                for (int i = 0; i < processes.Length; i++)
                {
                    Process[] pname = Process.GetProcessesByName(processes[i]);
                    if (pname.Length != 0)
                    {
                        isCheating = true;
                    }
                }

                sendWithTimeOut(isCheating, start ? Frequency : 0);

                start = true;

                // The UI and notifications change only on a transition, not on every pass.
                if (lastisCheating != isCheating)
                {
                    if (isCheating)
                    {
                        showNotification("Poker site detected", 2000);
                        // The checker runs off the UI thread, and WPF controls may only be touched
                        // on the dispatcher's thread.
                        Application.Current.Dispatcher.BeginInvoke(
                          System.Windows.Threading.DispatcherPriority.Normal,
                          new Action(
                            delegate ()
                            {
                                check.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/not.png", UriKind.Relative));
                                message.Content = "Poker site detected";
                                message.Foreground = System.Windows.Media.Brushes.Red;
                            }));
                    }
                    else
                    {
                        showNotification("Blocked poker sites not detected", 2000);
                        Application.Current.Dispatcher.BeginInvoke(
                          System.Windows.Threading.DispatcherPriority.Normal,
                          new Action(
                            delegate ()
                            {
                                message.Content = "Blocked poker sites not detected";
                                check.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/yes.png", UriKind.Relative));
                                message.Foreground = System.Windows.Media.Brushes.White;
                            }));
                    }

                    lastisCheating = isCheating;
                }
            }
        }

        string getCLIParam(string param)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(param))
                {
                    if (i + 1 < args.Length)
                    {
                        return args[i + 1];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        bool sendStatus(bool status)
        {
            // `bool` formats as "True" or "False", giving for example "status=False&version=3".
            string postData = $"status={status}&version={version}";
            byte[] byteArray = Encoding.ASCII.GetBytes(postData);

            WebRequest request = WebRequest.Create(this.site + "/api/cheatcheck");
            request.Credentials = CredentialCache.DefaultCredentials;

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = byteArray.Length;
            // A single attempt can block for up to one period before failing.
            request.Timeout = Frequency;

            string response = Request(request, postData);
            // A null response means the request failed. Returning false makes `sendWithTimeOut`
            // try again and leaves the warning text visible.
            if (response == null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(delegate ()
                    {
                        warnings.Content = "Having issues with Server or Network Connection...";
                    }));
                return false;
            }
            else
            {
                // Clears any earlier network warning once a post gets through.
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(delegate ()
                    {
                        warnings.Content = "";
                    }));
                return true;
            }

        }

        /// <summary>
        /// Writes a request body only when data is given, so GET calls never open a request stream.
        /// Only `WebException` is caught and turned into null. Any other exception propagates to
        /// the caller.
        /// </summary>
        string Request(WebRequest request, string data = null)
        {
            try
            {

                if (data != null)
                {
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(data);
                    }
                }
                WebResponse response = request.GetResponse();
                string ResponseRead;

                using (Stream dataStream = response.GetResponseStream())
                {
                    // The response body is read as UTF-8 whatever charset the server declares.
                    ResponseRead = new StreamReader(dataStream, Encoding.UTF8).ReadToEnd();
                }

                return ResponseRead;

            }
            catch (WebException e)
            {
                Console.WriteLine("WebException: {0}", e.ToString());
                return null;
            }

        }

        private void goDashboard(object sender, RoutedEventArgs e)
        {
            // A version mismatch sends the user to the cheatcheck page instead of the dashboard.
            if (isSameVersion)
            {

                Process.Start(site + "/dashboard");
            }
            else
            {
                Process.Start(site + "/cheatcheck");
            }
        }

        private void goFaq(object sender, RoutedEventArgs e)
        {
            Process.Start(site + "/faq");
        }

        private void OnClose(object sender, CancelEventArgs args)
        {
            // The icon is disposed before the process exits.
            m_notifyIcon.Dispose();
            m_notifyIcon = null;
            // Ends the whole process, including the checker thread, which would otherwise keep
            // running its endless loop.
            Environment.Exit(0);
        }

        private void OnStateChanged(object sender, EventArgs args)
        {
            // Sets the flag that `showNotification` checks before it shows a balloon tip.
            minimized = WindowState == WindowState.Minimized;
            if (WindowState == WindowState.Minimized)
            {
                // Hiding changes `IsVisible`, which through `OnIsVisibleChanged` shows the tray
                // icon.
                this.Hide();
                showNotification("The app has been minimized. Click the tray icon to show.", 2000);
            }
            else
            {
                // The minimized state is never stored, so a tray click restores Normal or
                // Maximized.
                m_storedWindowState = WindowState;
            }
        }
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            CheckTrayIcon();
        }
        private void m_notifyIcon_Click(object sender, EventArgs e)
        {

            Show();
            WindowState = m_storedWindowState;
        }
        void CheckTrayIcon()
        {
            // The tray icon is shown exactly while the window is hidden.
            ShowTrayIcon(!IsVisible);
        }
        void ShowTrayIcon(bool show)
        {
            // Checks for null because `OnClose` sets the icon to null, and a visibility change can
            // still occur after that.
            if (m_notifyIcon != null)
                m_notifyIcon.Visible = show;
        }
    }
}
