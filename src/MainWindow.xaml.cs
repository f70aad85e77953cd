/*
 * Drives a firmware update for an HPA8000B device from a WPF window: the user picks a .hex file,
 * whose first line is checked and whose version is shown, selects a serial port, and starts the
 * upload. The transfer itself is carried out by the SoftwareUpdate instance, and the window only
 * starts, cancels and polls it. A DispatcherTimer, started together with the upload, calls
 * RefreshGUI every 500 ms. Each call copies counters, state and versions into the labels, asks
 * about replacing the installed version in state 26, and at a state of 52 or above stops polling
 * and reports the outcome. HEXFileLocation is shared state: empty means no usable file, and
 * startupload refuses to run then.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO.Ports;
using System.Windows.Threading;
using System.Reflection;

namespace HPA8000B_Update
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Messages shown when the upload ends in an error state; RefreshGUI picks an entry by
        /// state number, with index 0 as the fallback for states it does not list.
        /// </summary>
        string[] ErrorMessages = {
                                    "Software update failed.",
                                    "Software update cancelled by user.",
                                    "An error occurred during the software upload file checking.",
                                    "During the version check occurred a timeout.",
                                    "A communication error has occurred.",
                                    "A communication error during the file upload has occurred.",
                                    "Connection Lost!"
                                 };
        /// <summary>
        /// Polling period in milliseconds for RefreshGUITimer, so the display updates about twice a
        /// second.
        /// </summary>
        private const int GUI_REFRESH_INTERVALL = 500;
        StreamReader reader;
        /// <summary>
        /// Full path of the chosen HEX file; it is kept empty whenever no valid file is selected,
        /// which startupload and the file name tooltip both check.
        /// </summary>
        string HEXFileLocation;
        /// <summary>
        /// Handles the port and the upload; the window only reads its public counters and state
        /// number and writes its DialogResult.
        /// </summary>
        SoftwareUpdate softwareupdate = new SoftwareUpdate();
        /// <summary>
        /// DispatcherTimer raises Tick on the UI thread, so RefreshGUI may touch the controls
        /// directly.
        /// </summary>
        DispatcherTimer RefreshGUITimer = new DispatcherTimer();
        public MainWindow()
        {
            InitializeComponent();
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The title ends with the four-part assembly version.
            Title = "HPA8000B Software Update" + " - " + string.Format("Version {0}", version.ToString());
            Startup();
        }

        /// <summary>
        /// Fills the port list, wires the timer handler and resets the controls to the idle state;
        /// the timer is only configured here and is first started by startupload.
        /// </summary>
        private void Startup()
        {
            softwareupdate.RefreshComPort(cb_ComPort);
            RefreshGUITimer.Tick += new EventHandler(RefreshGUITimer_Tick);
            RefreshGUITimer.Interval = new TimeSpan(0, 0, 0, 0, GUI_REFRESH_INTERVALL);

            HEXFileLocation = string.Empty;
            lbl_FileName.Content = string.Empty;
            lbl_hpasoftwareversion.Content = string.Empty;
            lbl_hexsoftwareversion.Content = string.Empty;
            lbl_state.Content = string.Empty;
            lbl_upprogress.Content = string.Empty;
            gb_setup.IsEnabled = true;
            bt_start.Visibility = Visibility.Visible;
            bt_cancel.Visibility = Visibility.Hidden;
        }

        void RefreshGUITimer_Tick(object sender, EventArgs e)
        {
            RefreshGUI();
        }

        private void RefreshGUI()
        {
            int percent;
            if (softwareupdate.LinesInSoftFile > 0)
            {
                // Multiplying before the float division keeps the fraction: 250 of 1000 lines
                // gives 25000 / 1000f = 25, truncated by the int cast.
                percent = (int)((softwareupdate.LinesSendSoftFile * 100) / (float)softwareupdate.LinesInSoftFile);
            }
            else
            {
                // Before any line total is known it is 0, so 0 % is shown instead of dividing by
                // zero.
                percent = 0;
            }

            StateInfo = softwareupdate.SoftwareUploadStateNumber.ToString()+ " / " + softwareupdate.SoftwareUpdateStatus.ToString();
            LinesInFile = softwareupdate.LinesInSoftFile.ToString();
            LinesSend = softwareupdate.LinesSendSoftFile.ToString();
            LinesReSend = softwareupdate.LinesReSendSoftFile.ToString();
            HPAVersion(softwareupdate.VersionHPA);
            HEXVersion(softwareupdate.VersionHEX);
            ProgressValue(percent);
            // Whatever SData returns is appended on every tick, so the debug box accumulates text
            // over the whole upload.
            rt_debugtext.AppendText(softwareupdate.SData());

            // State 26 means the upload waits for the user to allow replacing the installed
            // version. DialogResult 1 continues and 2 declines. The timer keeps ticking inside a
            // modal dialog, so it is stopped while the dialog is open and started again once the
            // answer is stored.
            if (softwareupdate.SoftwareUploadStateNumber == 26)
            {
                //Allow software update
                VersionDialog dlg = new VersionDialog(softwareupdate.VersionHPA, softwareupdate.VersionHEX);
                RefreshGUITimer.Stop();

                // Display the dialog box and read the response
                if (dlg.ShowDialog() == true)
                {
                    softwareupdate.DialogResult = 1;
                }
                else
                { 
                    softwareupdate.DialogResult = 2;
                }
                RefreshGUITimer.Start();
            }

            // States from 52 upward end the upload: 52 is success, 608 means the device is not in
            // bootloader mode, and the rest are errors. The timer is stopped before any message
            // box, because ticks keep arriving while a modal box is open and would show it again.
            if (softwareupdate.SoftwareUploadStateNumber >= 52)
            {
                RefreshGUITimer.Stop();
                gb_setup.IsEnabled = true;
                bt_start.Visibility = Visibility.Visible;
                bt_cancel.Visibility = Visibility.Hidden;
                if (softwareupdate.SoftwareUploadStateNumber == 52)
                {
                    MessageBox.Show("Software has been updated successful.", "Information", MessageBoxButton.OK);
                }
                else if (softwareupdate.SoftwareUploadStateNumber == 608)
                {  
                    MessageBox.Show("No software update possible.\rThe HPA8000B is not in  Bootloader mode.\rPlease restart the HPA8000B in Bootloader mode.", "Information", MessageBoxButton.OK);
                }
                else
                {
                    string message = string.Empty;
                    string message2 =  "\rPlease restart the HPA8000B.";

                    // Maps error states to ErrorMessages, e.g. 604 gives index 5, the file upload
                    // communication error; 603, 605 and 606 share index 4, and an unlisted state
                    // such as 609 falls to index 0.
                    switch (softwareupdate.SoftwareUploadStateNumber)
                    {
                        case 600:
                            message = ErrorMessages[1];
                        break;
                        case 601:
                            message = ErrorMessages[2];
                        break;
                        case 602:
                            message = ErrorMessages[3];
                        break;
                        case 603:
                            message = ErrorMessages[4];
                        break;
                        case 604:
                            message = ErrorMessages[5];
                        break;
                        case 605:
                            message = ErrorMessages[4];
                        break;
                        case 606:
                            message = ErrorMessages[4];
                        break;
                        case 607:
                            message = ErrorMessages[6];
                        break;
                        default:
                            message = ErrorMessages[0];
                        break;
                    }
                    // The \r in both texts starts a new line in the message box.
                    MessageBox.Show(message + message2, "Information", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Expects 0 to 100 from RefreshGUI and shows the same number on the bar and the label.
        /// </summary>
        internal void ProgressValue(int value)
        {
            pb_FlashProgress.Value = value;
            lbl_upprogress.Content = value.ToString() + " %";
        }

        /// <summary>
        /// Turns a four-character version such as "0213" into "02.13"; null or any other length
        /// leaves the label as it was.
        /// </summary>
        internal void HPAVersion(string value)
        {
            if (value != null && value.Length == 4)
            {
                string version = value.Substring(0, 2) + "." + value.Substring(2, 2);
                lbl_hpasoftwareversion.Content = version;
            }
        }

        /// <summary>
        /// Same formatting as HPAVersion, for the version taken from the HEX file header or
        /// reported by the update.
        /// </summary>
        internal void HEXVersion(string value)
        {
            if (value != null && value.Length == 4)
            {
                string version = value.Substring(0, 2) + "." + value.Substring(2, 2);
                lbl_hexsoftwareversion.Content = version;
            }
        }
        /// <summary>
        /// Write-only properties that forward text to their labels; RefreshGUI sets them on every
        /// tick.
        /// </summary>
        internal string StateInfo
        {
            set { lbl_state.Content = value; }
        }

        internal string LinesInFile
        {
            set { lbl_linesinfile.Content = value; }
        }

        internal string LinesSend
        {        
            set { lbl_linessend.Content = value; }
        }

        internal string LinesReSend
        {       
            set { lbl_linesresend.Content = value; }
        }

        private void bt_OpenFile_Click(object sender, RoutedEventArgs e)
        {
            openfile();
        }

        private void bt_start_Click(object sender, RoutedEventArgs e)
        {
            startupload();
        }

        private void bt_cancel_Click(object sender, RoutedEventArgs e)
        {
            cancelupload();
        }

        /// <summary>
        /// Lets the user pick a .hex file and accepts it only if its first line is at least 21
        /// characters long and contains HPA8000B. Any other outcome, including a cancelled dialog,
        /// clears HEXFileLocation and the name label.
        /// </summary>
        public void openfile()
        {
            string headertext;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".hex";
            openFileDialog.Filter = "HEX-File (.hex)|*.hex";
            if (openFileDialog.ShowDialog() == true)
            {
                HEXFileLocation = openFileDialog.FileName;
                lbl_FileName.Content = this.getfilename(HEXFileLocation);
                try
                {
                    reader = File.OpenText(HEXFileLocation);
                    // Only the first line is read; for an empty file ReadLine returns null, the
                    // Length access throws, and the catch treats the file as invalid.
                    headertext = reader.ReadLine();
                    reader.Close();
                    if  (headertext.Length >= 21 && headertext.Contains("HPA8000B"))
                    {
                        // The HEX version is built from characters 11–12 and 14–15 of the header,
                        // which the length check of 21 keeps in range.
                        this.HEXVersion(headertext.Substring(11, 2) + headertext.Substring(14, 2));
                    }
                    else
                    {
                        HEXFileLocation = string.Empty;
                        lbl_FileName.Content = string.Empty;
                        MessageBox.Show("Update file is not valid.\rPlease choose a valid file.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch
                {
                    HEXFileLocation = string.Empty;
                    lbl_FileName.Content = string.Empty;
                    MessageBox.Show("Update file is not valid.\rPlease choose a valid file.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                HEXFileLocation = string.Empty;
                lbl_FileName.Content = string.Empty;
            }
        }

        private void startupload()
        {
            // An empty location means no file was chosen, the last file dialog was cancelled, or the
            // chosen file was not valid.
            if (HEXFileLocation != string.Empty)
            {
                // The port is opened at 38400 baud; a negative return means it could not be
                // opened, and nothing is started.
                if (softwareupdate.OpenComPort(cb_ComPort.Text, "38400") < 0)
                {
                    string message;
                    message = "Can not open " + cb_ComPort.Text + " Port";
                    RefreshGUITimer.Stop();
                    MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The upload is started and given the file before the timer begins polling its
                // state. The setup group is then disabled so that port and file cannot change
                // during the upload.
                softwareupdate.StartSoftwareUpload();
                softwareupdate.SetFileName(HEXFileLocation);
                RefreshGUITimer.Start();
                gb_setup.IsEnabled = false;
                bt_start.Visibility = Visibility.Hidden;
                bt_cancel.Visibility = Visibility.Visible;
            }
            else
            {
                MessageBox.Show("No software update file has been selected.\rPlease select a file and start the process again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops the upload and the polling, refreshes once to show the last counters, then
        /// restores the idle controls. The state label is overwritten last so that it reads as
        /// state 600, the cancel code.
        /// </summary>
        private void cancelupload()
        {
            softwareupdate.CancelSoftwareUpload();
            RefreshGUITimer.Stop();
            RefreshGUI();
            gb_setup.IsEnabled = true;
            bt_start.Visibility = Visibility.Visible;
            bt_cancel.Visibility = Visibility.Hidden;
            lbl_state.Content = "600 / Cancelledbyuser";
        }

        /// <summary>
        /// Returns an empty string for a path that does not exist, otherwise only the file name
        /// part.
        /// </summary>
        string getfilename(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// The tooltip is set each time it opens, so it always shows the current full path or a
        /// hint.
        /// </summary>
        private void lbl_FileName_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Label label = sender as Label;
            if (HEXFileLocation != string.Empty)
            {
                label.ToolTip = HEXFileLocation;
            }
            else 
            {
                label.ToolTip = "No software update file choosen";
            }
        }

        /// <summary>
        /// The port list is rebuilt whenever the drop-down opens, using the same call as Startup.
        /// </summary>
        private void cb_ComPort_DropDownOpened(object sender, EventArgs e)
        {
            softwareupdate.RefreshComPort(cb_ComPort);
        }
    }
}
