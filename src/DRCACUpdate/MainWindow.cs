/*
 * Window that drives a device update over a USB link. On load it reads three embedded resources (a
 * note, a hexadecimal start address and a binary image), builds an UpdateProcess with three
 * callbacks, and runs its device discovery. UpdateProcess then reports back from worker threads
 * through OnUpdateLayout, OnUpdateStatus and OnUpdateProgress, and each of these marshals its UI
 * change onto the dispatcher. The buttons start an update or a refresh on new threads and send a
 * ping over the shared hidLink. The window is its own DataContext, so its properties raise
 * PropertyChanged for the bindings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Utilities;

namespace DRCACUpdate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region IMPORT
        /// <summary>
        /// Index of the window style word and the system-menu bit that Window_Loaded clears from
        /// it.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// Win32 calls that Window_Loaded uses to read and rewrite the window style word.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by each property setter so that bindings on the window refresh; when nothing has
        /// subscribed, the null check skips raising the event.
        /// </summary>
        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        public Version UpdateVersion
        {
            get { return updateVersion; }
            set { updateVersion = value; OnPropertyChanged("UpdateVersion"); }
        }
        private Version updateVersion = new Version(1,0,2,0);

        /// <summary>
        /// Holds the text of the embedded note resource, decoded in Window_Loaded; it stays null
        /// when that resource is absent.
        /// </summary>
        public string Note
        {
            get { return note; }
            set { note = value; OnPropertyChanged("Note"); }
        }

        /// <summary>
        /// Set only from OnUpdateStatus, which runs the setter on the dispatcher thread so the
        /// binding update happens there.
        /// </summary>
        public string Status
        {
            get { return status; }
            set { status = value; OnPropertyChanged("Status"); }
        }

        /// <summary>
        /// Created in Window_Loaded; the button handlers use it directly, so they depend on that
        /// step having succeeded.
        /// </summary>
        private UpdateProcess updateProcess;
        /// <summary>
        /// Hold only the most recently started update and refresh threads; starting another
        /// replaces the reference.
        /// </summary>
        private Thread updateThread, initializeThread;
        private string note, status;
        public MainWindow()
        {
            InitializeComponent();
            // Makes the window itself the binding source, which is why the setters above raise
            // PropertyChanged.
            DataContext = this;
        }

        /// <summary>
        /// The native handle exists by the time Loaded fires, so the window style is changed here
        /// before the resources are read.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Reads the style, masks out 0x80000 with AND NOT and writes it back, which removes
            // the system menu and its caption buttons. Closing then goes through CloseButton,
            // which layout 1 disables while data is being written.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);

            try
            {
                // The whole resource is read into one byte array and decoded with the system
                // default code page.
                Stream s = this.GetType().Assembly.GetManifestResourceStream("DRCACUpdate.Resources.note.rtf");
                if (s != null)
                {
                    byte[] b = new byte[s.Length];
                    s.Read(b, 0, (int)s.Length);
                    Note = Encoding.Default.GetString(b);
                    s.Dispose();
                }

                // Stays 0 when the address resource is missing.
                uint microStartAddress = 0;
                Stream microStartAddressStream = this.GetType().Assembly.GetManifestResourceStream("DRCACUpdate.Resources.startaddr.txt");
                if (microStartAddressStream != null)
                {
                    byte[] b = new byte[microStartAddressStream.Length];
                    microStartAddressStream.Read(b, 0, (int)microStartAddressStream.Length);

                    // The resource text is parsed as base 16, so "8000" gives 0x8000 (32768). Text
                    // that is not a hex number throws, and the catch below then shows the
                    // corrupted-file message and shuts down.
                    microStartAddress = Convert.ToUInt32(Encoding.Default.GetString(b), 16);
                    microStartAddressStream.Dispose();
                }

                // Stays null when the image resource is missing; UpdateThread then skips the write
                // step.
                BinImage microImage = null;
                Stream microStream = this.GetType().Assembly.GetManifestResourceStream("DRCACUpdate.Resources.micro.bin");
                if (microStream != null)
                {
                    microImage = new BinImage(microStream, microStartAddress);
                    Console.WriteLine(microImage.DataSize.ToString());
                    microStream.Dispose();
                }
                
                // The three methods below are passed as callbacks. InitializeThread runs here on
                // the UI thread, so the window waits for device discovery to finish.
                // Dispatcher.Invoke called from the dispatcher's own thread runs the action
                // directly.
                updateProcess = new UpdateProcess(microImage, microStartAddress, OnUpdateLayout, OnUpdateStatus, OnUpdateProgress);
                updateProcess.InitializeThread();

            }
            catch(Exception ex)
            {
                // Catches failures from reading or parsing any resource and from the first
                // discovery. The application is shut down after the message box.
                Console.WriteLine(ex.Message);
                MessageBox.Show(this, "corrupted file", "update error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// Applies one of five layouts: 0 starting, 1 updating, 2 complete, 3 error, 4 ready. Any
        /// other value changes nothing. Each case runs through Dispatcher.Invoke, which blocks the
        /// calling worker thread until the controls have been updated.
        /// </summary>
        private void OnUpdateLayout(int layout)
        {
            switch (layout)
            {
                // Case 0 leaves DeviceListGrid as it was; layout 4, which follows discovery,
                // decides whether the grid is shown.
                case 0: /*starting*/
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        NoteText.Visibility = Visibility.Visible;
                        UpdateProgressBar.Visibility = Visibility.Hidden;
                        UpdateProgressPercentage.Visibility = Visibility.Hidden;
                        CurrentStatusLabel.Visibility = Visibility.Hidden;
                        UpdateButton.IsEnabled = false;
                        CloseButton.IsEnabled = true;
                        RefreshButton.Visibility = Visibility.Visible;
                        UpdateResultOkImage.Visibility = Visibility.Hidden;
                        UpdateResultErrorImage.Visibility = Visibility.Hidden;

                    }));
                    break;

                // Case 1 disables both buttons and hides Refresh, so the transfer cannot be closed
                // or restarted from the window while it runs.
                case 1: /*updating*/
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        DeviceListGrid.Visibility = Visibility.Collapsed;
                        NoteText.Visibility = Visibility.Hidden;
                        UpdateProgressBar.Visibility = Visibility.Visible;
                        UpdateProgressPercentage.Visibility = Visibility.Visible;
                        CurrentStatusLabel.Visibility = Visibility.Visible;
                        UpdateButton.IsEnabled = false;
                        CloseButton.IsEnabled = false;
                        UpdateResultOkImage.Visibility = Visibility.Hidden;
                        UpdateResultErrorImage.Visibility = Visibility.Hidden;
                        RefreshButton.Visibility = Visibility.Hidden;

                    }));
                    break;

                // Cases 2 and 3 differ only in which result image is shown. Both leave only Close
                // enabled, with Update disabled and Refresh hidden.
                case 2: /*complete*/
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        DeviceListGrid.Visibility = Visibility.Collapsed;
                        NoteText.Visibility = Visibility.Hidden;
                        UpdateProgressBar.Visibility = Visibility.Hidden;
                        UpdateProgressPercentage.Visibility = Visibility.Hidden;
                        CurrentStatusLabel.Visibility = Visibility.Visible;
                        UpdateButton.IsEnabled = false;
                        CloseButton.IsEnabled = true;
                        UpdateResultOkImage.Visibility = Visibility.Visible;
                        UpdateResultErrorImage.Visibility = Visibility.Hidden;
                        RefreshButton.Visibility = Visibility.Hidden;

                    }));
                    break;

                case 3: /*error*/
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        DeviceListGrid.Visibility = Visibility.Collapsed;
                        NoteText.Visibility = Visibility.Hidden;
                        UpdateProgressBar.Visibility = Visibility.Hidden;
                        UpdateProgressPercentage.Visibility = Visibility.Hidden;
                        CurrentStatusLabel.Visibility = Visibility.Visible;
                        UpdateButton.IsEnabled = false;
                        CloseButton.IsEnabled = true;
                        UpdateResultErrorImage.Visibility = Visibility.Visible;
                        UpdateResultOkImage.Visibility = Visibility.Hidden;
                        RefreshButton.Visibility = Visibility.Hidden;

                    }));
                    break;

                // Case 4 first hides and disables all four panels, then re-enables the panel named
                // by each NetworkTable entry from 1 to 4. Entries of 0 or above 4 show nothing,
                // and a repeated entry sets the same panel twice. For example, a table {2,0,0,0}
                // shows only Drcac2Panel.
                case 4: /*ready*/
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Drcac1Panel.IsEnabled = false;
                        Drcac1Panel.Visibility = Visibility.Hidden;
                        Drcac2Panel.IsEnabled = false;
                        Drcac2Panel.Visibility = Visibility.Hidden;
                        Drcac3Panel.IsEnabled = false;
                        Drcac3Panel.Visibility = Visibility.Hidden;
                        Drcac4Panel.IsEnabled = false;
                        Drcac4Panel.Visibility = Visibility.Hidden;

                        if (updateProcess != null)
                        {
                            for (int i = 0; i < 4; i++)
                            {   
                                switch (updateProcess.NetworkTable[i])
                                {
                                    case 1:
                                        Drcac1Panel.IsEnabled = true;
                                        Drcac1Panel.Visibility = Visibility.Visible;
                                        break;

                                    case 2:
                                        Drcac2Panel.IsEnabled = true;
                                        Drcac2Panel.Visibility = Visibility.Visible;
                                        break;

                                    case 3:
                                        Drcac3Panel.IsEnabled = true;
                                        Drcac3Panel.Visibility = Visibility.Visible;
                                        break;

                                    case 4:
                                        Drcac4Panel.IsEnabled = true;
                                        Drcac4Panel.Visibility = Visibility.Visible;
                                        break;
                                }
                            }

                            // A panel's IsEnabled state serves as its found flag. With no panel
                            // enabled the list is collapsed and Update stays disabled.
                            if (Drcac1Panel.IsEnabled || Drcac2Panel.IsEnabled || Drcac3Panel.IsEnabled || Drcac4Panel.IsEnabled)
                            {
                                DeviceListGrid.Visibility = Visibility.Visible;
                                UpdateButton.IsEnabled = true;
                            }
                            else
                            {
                                DeviceListGrid.Visibility = Visibility.Collapsed;
                                UpdateButton.IsEnabled = false;
                            }
                        }

                    }));               
                    break;
            }
        }

        /// <summary>
        /// Worker threads call this, and the property change is raised on the dispatcher thread so
        /// the bound label updates there.
        /// </summary>
        private void OnUpdateStatus(string status)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                Status = status;
            }));
        }

        /// <summary>
        /// Expects a percentage from 0 to 100. The "0" format rounds, so 66.6 is shown as "67%".
        /// </summary>
        private void OnUpdateProgress(double progress)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                UpdateProgressBar.Value = progress;
                UpdateProgressPercentage.Content = progress.ToString("0") + "%";
            }));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Maps the first checked radio button to node address 1 to 4, or 0 when none is checked.
        /// IsChecked is a nullable bool, so it is checked for null before the cast.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            byte selectedNode;

            if ((Drcac1SelectRadioButton.IsChecked != null) && (bool)Drcac1SelectRadioButton.IsChecked)
            {
                selectedNode = 1;
            }
            else if ((Drcac2SelectRadioButton.IsChecked != null) && (bool)Drcac2SelectRadioButton.IsChecked)
            {
                selectedNode = 2;
            }
            else if ((Drcac3SelectRadioButton.IsChecked != null) && (bool)Drcac3SelectRadioButton.IsChecked)
            {
                selectedNode = 3;
            }
            else if ((Drcac4SelectRadioButton.IsChecked != null) && (bool)Drcac4SelectRadioButton.IsChecked)
            {
                selectedNode = 4;
            }
            else
            {
                selectedNode = 0;
            }

            // Runs on a new thread so the dispatcher stays free to process the callbacks' Invoke
            // calls and to repaint progress. Start boxes the byte, and UpdateThread converts it
            // back.
            updateThread = new Thread(updateProcess.UpdateThread);
            updateThread.Start(selectedNode);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Reruns discovery in the background. This replaces updateProcess.hidLink and, on
            // success, refills NetworkTable.
            initializeThread = new Thread(updateProcess.InitializeThread);
            initializeThread.Start();
        }

        private void DrcacDiscoverButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the node address. It is shifted into bits 24 to 31 of the
            // extended ID, so Tag 3 adds 0x03000000 to the ping ID.
            uint deviceNodeAddress = Convert.ToUInt32(((System.Windows.Controls.Button)sender).Tag);
            CanPacket pingPacket = new CanPacket(CanPacket.CAN_NETWORK_PING_EXT_ID | (deviceNodeAddress << 24), CanPacket.EXT_ENABLE, CanPacket.RTR_DISABLE, new byte[] { 0x01 });
            // Sent with CAN_NO_ANSWER_NEEDED and a 1000 ms timeout; the result is not checked.
            updateProcess.hidLink.ExecuteWriteRequest(LinkProtocol.CreateSystemCanWrite_CMD_ACKCMD_Packet(pingPacket.ToByteStream(), CanPacket.CAN_NO_ANSWER_NEEDED), 1000);
        }
    }
}
