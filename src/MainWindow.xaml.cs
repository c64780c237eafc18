/*
 * Checks a remote version text against this program's product version and, when the remote one is
 * newer, closes any running QuickMenu processes, downloads the new executable beside this program,
 * swaps it into place and restarts it. Control runs from the constructor into CheckUpdate, then
 * DownloadUpdate, which starts an asynchronous download; the progress and completion handlers
 * finish the work. The download call and the completion handler share file names in the startup
 * folder: (1) holds the new download and (2) a short-lived backup of the current executable.
 */
using System;
using System.Windows;
using System.Diagnostics;//以下這個是為了顯示Process
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;   

namespace AutoUpdater
{   
    public partial class MainWindow : Window
    {

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private extern static IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        public const int WM_CLOSE = 0x0010;
        public const int WM_ACTIVATEAPP = 0x1c;
        public const int WM_NCDESTROY = 0x0082;
        public const int WM_SYSCOMMAND = 0x112;
        static readonly IntPtr SC_CLOSE = new IntPtr(0xF060);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool PostMessage(HandleRef hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

         public void DownloadUpdate()
        {
            //判斷是否已經開啟程式
            try
            {
                // Each running QuickMenu is shut down first so that the completion handler can
                // replace its executable file.
                foreach (Process p in Process.GetProcessesByName("QuickMenu"))
                {
                    var startTime = DateTime.Now;
                    IntPtr hWnd = IntPtr.Zero;
                    // Polls every 50 ms for up to two seconds, because a process that has only
                    // just started may not have a main window yet.
                    while (hWnd == IntPtr.Zero && (DateTime.Now - startTime) <= TimeSpan.FromSeconds(2))
                    {
                        try
                        {
                            Thread.Sleep(50);
                            hWnd = p.MainWindowHandle;
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("DownloadUpdate get QM handle exception: " + e);
                        }
                    }

                    // A process without a window cannot be asked to close through CloseMainWindow,
                    // so it is killed directly.
                    if (p.MainWindowHandle == IntPtr.Zero)
                    {
                        p.Kill();
                    }
                    else
                    {
                        // Waits up to one second before the close request, then allows one more
                        // second before forcing termination.
                        p.WaitForExit(1000);//等待例程處理完成
                        p.CloseMainWindow();//關閉程式
                        p.WaitForExit(1000);
                        if (!p.HasExited)
                        {
                            p.Kill();//如果關閉後未離開，則強制關閉程式
                        }
                    }
                }

                string dlLink = "https://updates.example/QuickMenu.exe";
                WebClient client = new WebClient();
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);//此為顯示進度條模式
                // Downloads under a temporary name so the existing QuickMenu.exe stays intact
                // until the download has succeeded; the call returns at once and the two handlers
                // below do the rest.
                client.DownloadFileAsync(new Uri(dlLink), System.Windows.Forms.Application.StartupPath + "/QuickMenu(1).exe");
                
            }
            catch (WebException e)
            {
                MessageBox.Show("DownloadFileAsync web exception: " + e, "DownloadUpdate Failed");
            }
            catch (Exception e)
            {
                MessageBox.Show("DownloadFileAsync exception: " + e, "DownloadUpdate Failed");
            }
        }

        //以下為下載進度條
        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The bar's range is in bytes, so Value maps directly to BytesReceived, while the
            // label shows the percentage that WebClient computes.
            DownloadProgressBar.Minimum = 0;
            DownloadProgressBar.Maximum = e.TotalBytesToReceive;
            DownloadProgressBar.Value = e.BytesReceived;
            lblPercent.Content = e.ProgressPercentage.ToString() + "%";

        }

        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download may leave a partial (1) file, which is removed so it
            // is never swapped in.
            if (e.Error != null || e.Cancelled)
            {
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "/QuickMenu(1).exe"))
                {
                    File.Delete(System.Windows.Forms.Application.StartupPath + "/QuickMenu(1).exe");
                }
                MessageBox.Show("DownloadFileAsync exception: " + (e.Error != null ? e.Error.ToString() : "download cancelled"), "DownloadUpdate Failed");
            }
            else if (File.Exists(System.Windows.Forms.Application.StartupPath + "/QuickMenu(1).exe"))
            {
                // File.Move fails when its destination already exists, so the steps run in this
                // order: clear any old backup, move the current exe to (2), move the download into
                // its name, then drop the backup. File.Delete does not throw for a missing file,
                // so this first delete is harmless when there is no backup.
                File.Delete(System.Windows.Forms.Application.StartupPath + "/QuickMenu(2).exe");
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "/QuickMenu.exe"))
                {
                    File.Move(System.Windows.Forms.Application.StartupPath + "/QuickMenu.exe", System.Windows.Forms.Application.StartupPath + "/QuickMenu(2).exe");
                }
                File.Move(System.Windows.Forms.Application.StartupPath + "/QuickMenu(1).exe", System.Windows.Forms.Application.StartupPath + "/QuickMenu.exe");
                File.Delete(System.Windows.Forms.Application.StartupPath + "/QuickMenu(2).exe");
            }

            if (e.Error == null && !e.Cancelled)
            {
                MessageBox.Show("Your application is now up-to-date!\n\nThe application will now restart!", "Update Complete");
            }
            // QuickMenu is started again whether or not the update succeeded, and then every
            // process named AutoUpdater, this one included, is killed to end the updater.
            Process.Start("QuickMenu.exe");

            foreach (Process p in Process.GetProcessesByName("AutoUpdater"))
            {
                p.Kill();//強制關閉程式
            }
        }

        private void CheckUpdate()
        {
            WebClient client = new WebClient();
            string versionLast = client.DownloadString("https://updates.example/QuickMenuVersion.txt");//從雲端偵測版本
            Version lastVer = new Version(versionLast);//從雲端版本號傳給lastver

            Version thisVer = new Version(System.Windows.Forms.Application.ProductVersion);//從本地檔案讀取版本號

            // Version compares each part as a number, so 1.2.10 counts as newer than 1.2.9 even
            // though it sorts lower as text.
            if (lastVer > thisVer)//比較兩個版本號，如果雲端大於本地，則下載
            {
                DownloadUpdate();
            }
            else
            {
                MessageBox.Show("Your application (" + versionLast + ") is already up-to-date!", "No more Update");
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // Runs synchronously while the window is being built, so the version request
                // blocks the UI until it returns. A failure that happens before the download
                // starts, such as a remote text that is not a valid version, is reported here.
                CheckUpdate();
            }
            catch (Exception e)
            {
                MessageBox.Show("CheckUpdate exception: " + e, "CheckUpdate Failed");
            }
        }
    }
}
