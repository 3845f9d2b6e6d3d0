/*
 * Drives a WPF window that sends a chosen file to a network host and decrypts a received .trans
 * file. Sending runs on a BackgroundWorker. The send click starts it, and DoWork copies the form's
 * values on the UI thread through the Dispatcher and passes them with the worker to
 * SendMethods.SendFile. Reported progress becomes status text until RunWorkerCompleted resets the
 * form. Decryption runs on the UI thread: choosing a file stores an open stream in
 * DecryptMethods.FileDec and reads its stored name and password, and the decrypt button checks
 * that password before DecryptMethods.DecryptFile runs and the source file is deleted.
 */
using System;
using System.ComponentModel;
using System.Security;
using TranSec.Properties;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;

namespace TranSec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and reused for every send; the send button is disabled
        /// while a send runs.
        /// </summary>
        private BackgroundWorker bw;

        /// <summary>
        /// Replaced on each browse click; DoWork reads its FileName, so it must be set before a
        /// send starts.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog open;



        public MainWindow()
        {
            InitializeComponent();

            bw = new BackgroundWorker();
            // ReportProgress on this worker throws unless this is set, so it must be on before the
            // worker is handed to SendFile.
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);

            // The same assignment is repeated after a send and after a decrypt, so the host list
            // is re-read from SendMethods.AvailableHosts at those points.
            hosts.ItemsSource = SendMethods.AvailableHosts;
        }

        /// <summary>
        /// Runs on the UI thread and maps the reported percentage to a status line. Values 5 to 20
        /// name fixed stages, and anything above 20 is shown as a percentage, so 45 reads "Sending
        /// data (45%...)". Other values below 20, such as 0 or 13, leave the text unchanged.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 5)
            {
                progress.Text = "Undergoing Handshake (5%...)";
            }
            else if (e.ProgressPercentage == 10)
            {
                progress.Text = "Encrypting data (10%...)";
            }
            else if (e.ProgressPercentage == 12)
            {
                progress.Text = "Opening key store";
            }
            else if (e.ProgressPercentage == 14)
            {
                progress.Text = "Gotten sender key";
            }
            else if (e.ProgressPercentage == 17)
            {
                progress.Text = "Sent destination key request";
            }
            else if (e.ProgressPercentage == 18)
            {
                progress.Text = "Received destination public key";
            }
            else if (e.ProgressPercentage == 19)
            {
                progress.Text = "Destination Public Key Gotten";
            }
            else if (e.ProgressPercentage == 20)
            {
                progress.Text = "Sending data (20%...)";
            }
            else if (e.ProgressPercentage > 20)
            {
                progress.Text = "Sending data (" + e.ProgressPercentage + "%...)";
            }
        }

        /// <summary>
        /// DoWork catches its own exceptions, so this runs after both completed and failed sends
        /// and always shows Done. The send button stays disabled until a new file is chosen.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progress.Text = "Done";
            senderButton.IsEnabled = false;
            fileName.Text = "";
            filePath.Text = "";
            password.IsChecked = false;
            pwd.Password = "";
            pwd.Visibility = Visibility.Hidden;
            senderButton.Content = "Send File";
            browser.IsEnabled = true;
            hosts.ItemsSource = SendMethods.AvailableHosts;
        }

        #region sender

        /// <summary>
        /// Runs on a worker thread, so controls are only touched inside Dispatcher.Invoke. Invoke
        /// is synchronous, which guarantees the locals below are filled before SendFile reads them.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            Boolean visible = false;
            string path = "";
            string fileNameLocal = "";
            string hostName = "";
            string passwordLocal = "";
            this.Dispatcher.Invoke(new Action(() =>
            {
                senderButton.IsEnabled = false;
                senderButton.Content = "Processing";
                // A password is passed only while the password box is visible, which the checkbox
                // handlers control.
                visible = (pwd.Visibility == Visibility.Visible) ? true : false;
                passwordLocal = pwd.Password;
                progress.Text = "Creating data header (0%...)";
                browser.IsEnabled = false;
                fileNameLocal = fileName.Text;
                path = open.FileName;
                // A selected list entry takes priority over a typed name; the cast expects list
                // items to be ReceiverNetStats.
                if (hosts.SelectedItem != null)
                {
                    hostName = (hosts.SelectedItem as ReceiverNetStats).SystemName;
                }
                else
                {
                    // A typed name gets a leading double backslash if it lacks one, so pc1 becomes
                    // \\pc1 while \\pc1 is kept as is.
                    hostName = (manualName.Text.StartsWith(@"\\")) ? manualName.Text : @"\\" + manualName.Text;
                }
            }));
            BackgroundWorker worker = sender as BackgroundWorker;
            try
            {
                // The two calls differ only in the last argument: null when no password was
                // requested, otherwise the typed password.
                if (!visible)
                {
                    SendMethods.SendFile(path, fileNameLocal,
                        25000, hostName, worker, null);
                }
                else
                {
                    SendMethods.SendFile(path, fileNameLocal,
                        25000, hostName, worker, passwordLocal);
                }
            }
            catch (SocketException e1)
            {
                // BeginInvoke keeps the worker from waiting on the message box; the button is
                // re-enabled for another attempt. All three catch blocks do the same thing.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(e1.Message + "\n\n" + e1.StackTrace);
                    senderButton.IsEnabled = true;
                    senderButton.Content = "Send";
                }));
            }
            catch (SecurityException e1)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(e1.Message + "\n\n" + e1.StackTrace);
                    senderButton.IsEnabled = true;
                    senderButton.Content = "Send";
                }));
            }
            catch (Exception e1)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(e1.Message + "\n\n" + e1.StackTrace);
                    senderButton.IsEnabled = true;
                    senderButton.Content = "Send";
                }));
            }
        }

        #endregion

        #region encryption

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every close, including the one from Button_Click_1, first shows a modal DiecisionBox and
        /// proceeds only when its DialogResult is true.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            DiecisionBox closingWindow = new DiecisionBox();
            closingWindow.decision.Text = "Are you sure you want to exit, any ongoing stream will be cancelled?";
            closingWindow.Closed += new EventHandler(dec_Closed);
            closingWindow.ShowDialog();
            e.Cancel = closingWindow.DialogResult != true;
        }

        /// <summary>
        /// Runs as the confirmation dialog closes, before ShowDialog returns; a true result shuts
        /// down the whole application, not just this window.
        /// </summary>
        void dec_Closed(object sender, EventArgs e)
        {
            DiecisionBox sen = sender as DiecisionBox;
            if (sen.DialogResult == true)
            {
                Application.Current.Shutdown();
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // A new dialog is made on every click, starting in the user's Documents folder.
            open = new System.Windows.Forms.OpenFileDialog();
            open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            open.FileOk += new CancelEventHandler(open_FileOk);
            open.ShowDialog();
        }

        /// <summary>
        /// FileOk fires only when a file is accepted, so the send button is enabled only after a
        /// selection. SafeFileName is the name without its folder and is what DoWork sends as the
        /// file name.
        /// </summary>
        void open_FileOk(object sender, CancelEventArgs e)
        {
            senderButton.IsEnabled = true;
            System.Windows.Forms.OpenFileDialog o = sender as System.Windows.Forms.OpenFileDialog;
            filePath.Text = o.FileName;
            fileName.Text = o.SafeFileName;
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {

            // A send needs either a listed host or a typed name before the worker starts.
            if (hosts.SelectedItem == null && String.IsNullOrEmpty(manualName.Text))
            {
                MessageBox.Show("Please select the receiving host");
            }
            else
            {
                bw.RunWorkerAsync();
            }
        }

        #endregion

        private void password_Checked(object sender, RoutedEventArgs e)
        {
            pwd.Visibility = Visibility.Visible;
        }

        private void password_Unchecked(object sender, RoutedEventArgs e)
        {
            pwd.Visibility = Visibility.Hidden;
        }

        #region decryption
        /// <summary>
        /// Folder of the running assembly, found by cutting its location at the last backslash;
        /// used as the starting folder when choosing a .trans file.
        /// </summary>
        private readonly string decryptPath = Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.LastIndexOf('\\'));
        private System.Windows.Forms.OpenFileDialog decOpen;
        /// <summary>
        /// Filled by StartDecryption from the opened file and cleared by Button_Click_7.
        /// </summary>
        private string _decFileName = "";
        private string _decPassword = "";

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            decOpen = new System.Windows.Forms.OpenFileDialog();
            decOpen.InitialDirectory = decryptPath;
            decOpen.Filter = "TranSec Files (*.trans) | *.trans";
            decOpen.FileOk += new CancelEventHandler(DecryptFileSelected);
            decOpen.ShowDialog();
        }

        /// <summary>
        /// Any stream left from an earlier selection is closed before the new one is stored in the
        /// shared DecryptMethods.FileDec, which ExtractFileName, CheckForPassword and DecryptFile
        /// then read.
        /// </summary>
        public void DecryptFileSelected(object sender, CancelEventArgs e)
        {
            decButton.IsEnabled = true;
            encFilePath.Text = decOpen.FileName;
            if (DecryptMethods.FileDec != null)
            {
                DecryptMethods.FileDec.Close();
            }
            DecryptMethods.FileDec = decOpen.OpenFile();
            StartDecryption();
        }

        /// <summary>
        /// Reads the name first, then the password. A non-empty password shows the password field
        /// and returns early. An empty password or any exception falls through and hides the field,
        /// so Button_Click_5 then skips the password check.
        /// </summary>
        private void StartDecryption()
        {
            try
            {
                _decFileName = DecryptMethods.ExtractFileName();
                _decPassword = DecryptMethods.CheckForPassword();
                if (!String.IsNullOrEmpty(_decPassword))
                {
                    pwdLabel.Visibility = Visibility.Visible;
                    pwdDec.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace);
            }
            pwdLabel.Visibility = Visibility.Hidden;
            pwdDec.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each step runs only if the ones before it succeed: decrypt, delete the selected .trans
        /// file, reset the form, then open Explorer on TranSecReceived under Documents. An
        /// exception skips every step after it.
        /// </summary>
        private void Decryption()
        {
            try
            {
                DecryptMethods.DecryptFile();
                File.Delete(encFilePath.Text);
                decButton.IsEnabled = false;
                pwdLabel.Visibility = Visibility.Hidden;
                pwdDec.Password = "";
                pwdDec.Visibility = Visibility.Hidden;
                encFilePath.Text = "Done! Decrypted as " + _decFileName;
                hosts.ItemsSource = SendMethods.AvailableHosts;
                Process.Start("explorer.exe", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TranSecReceived");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace);
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            // The typed password is compared with the stored one only while the field is visible,
            // which StartDecryption allows only when the file carried a password.
            if (pwdDec.Visibility == Visibility.Visible && !pwdDec.Password.Equals(_decPassword))
            {
                MessageBox.Show("Invalid Decryption Password");
            }
            else
            {
                Decryption();
            }
        }
        #endregion

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing anywhere on it.
            DragMove();
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            // Clears the send selection; the dialog's FileName stays set, but the send button is
            // disabled until a new file is chosen.
            senderButton.IsEnabled = false;
            filePath.Text = "";
            fileName.Text = "";
        }

        private void Button_Click_7(object sender, RoutedEventArgs e)
        {
            decButton.IsEnabled = false;
            encFilePath.Text = "";
            // The shared stream is closed and set to null so a later selection does not try to
            // close it again.
            if (DecryptMethods.FileDec != null)
            {
                DecryptMethods.FileDec.Close();
                DecryptMethods.FileDec = null;
            }
            _decFileName = "";
            _decPassword = "";
            pwdLabel.Visibility = Visibility.Hidden;
            pwdDec.Visibility = Visibility.Hidden;
        }
    }
}
