/*
 * Main window that runs the demodulator UI. The constructor enforces a single running instance,
 * can redirect console output to a log file, creates DemodHandler with this window's dispatcher,
 * and quits when no adaptor is found. It then restores frequency, IP forwarding and bandwidth from
 * user settings, wires the control events, binds lists and charts, and opens the demodulator.
 * Later, changes to adaptor or bandwidth close and reopen the demodulator, and frequency or PLP
 * changes are passed on. Settings are saved on closing and on an unhandled exception.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Controls;
using System.Globalization;
using System.Reflection;
using System.Windows.Markup;
using System.IO;
using System.ComponentModel;
using System.Configuration;

namespace T2Xpert
{
    public partial class T2XpertWindow : Window
    {
        /// <summary>
        /// Stays null when the constructor returns early, which is why WindowClosing and
        /// UnhandledExceptionHandler test it first.
        /// </summary>
        private DemodHandler _dec;
        /// <summary>
        /// Index into the adaptor list passed to Open; 0 until the user picks another adaptor.
        /// </summary>
        private int _selectedDevice = 0;
        /// <summary>
        /// Last PLP id sent to ChangePlpForDecoding; it starts at 0 to match CurrentPlpId set in
        /// the constructor.
        /// </summary>
        private int _lastPlpId = 0;
        /// <summary>
        /// Initialised to false and not changed in this file, so the log-file code paths run only
        /// if this value is changed.
        /// </summary>
        private bool _isLogEnabled = false;
        private FileStream _strm;
        private StreamWriter _writer;
        public T2XpertWindow()
        {
            try
            {
                // Returning here leaves _dec null and the window uninitialised while the
                // application shuts down.
                if (IsApplicationAlreadyRunning)
                {
                    MessageBox.Show("T2Xpert could not start, T2Xpert has detected that another T2Xpert instance is running. ", "T2Xpert already running", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Application.Current.Shutdown();
                    return;
                }

                if (_isLogEnabled)
                {
                    try
                    {
                        // OpenOrCreate does not truncate an existing file, so writing starts at
                        // offset 0 over the old contents.
                        _strm = new FileStream("T2XpertLog.txt", FileMode.OpenOrCreate, FileAccess.Write);
                        _writer = new StreamWriter(_strm);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Cannot open T2XpertLog.txt for writing");
                        // Returning here skips InitializeComponent and everything after it.
                        return;
                    }
                    // From here on, every Console.WriteLine in the process goes to the log file,
                    // including the ones in NicOutpHandler and PlpListViewModel.
                    Console.SetOut(_writer);
                    Console.WriteLine("Console.WriteLine() will be written to a file");
                }

                // Makes WPF format bound numbers and dates with the user's current culture instead
                // of the en-US default.
                Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
                // Required by WPF to render the page
                InitializeComponent();

                // Exception handling
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

                // DemodHandler receives the UI dispatcher so it can push data into bound
                // collections from its own threads.
                _dec = new DemodHandler(Dispatcher,this);

                // An empty adaptor list is treated as having no valid license, and the program
                // exits.
                if (_dec.DemodData.AdaptorList.Count == 0)
                {
                    MessageBox.Show("No valid T2Xpert license detected", null);
                    Application.Current.Shutdown();
                    return;
                }

                _dec.DemodData.CurrentPlpId = 0;
                // The setting holds hertz and the control shows megahertz, for example 474000000 /
                // 1000000 = 474.
                _freqMHz.Value = Properties.Settings.Default.Frequency / 1000000;

                _dec.IsUdpBroadcasting = Properties.Settings.Default.IPForward;
                _IpForwardingOption.IsChecked = _dec.IsUdpBroadcasting;
                // T2-MI forwarding always starts unchecked; only IP forwarding is restored from
                // settings.
                _T2miForwardingOption.IsChecked = false;

                object[] copyObj = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                _versionAndCopyText.Text = string.Format("Version {0}.{1}.{2} Build {3} \n{4}\nAll rights reserved",
                    Assembly.GetExecutingAssembly().GetName().Version.Major.ToString(CultureInfo.InvariantCulture),
                    Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString(CultureInfo.InvariantCulture),
                    Assembly.GetExecutingAssembly().GetName().Version.Build.ToString(CultureInfo.InvariantCulture),
                    Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString(CultureInfo.InvariantCulture),
                    ((AssemblyCopyrightAttribute)copyObj[0]).Copyright);

                // Handlers are attached after the stored frequency is placed in the control, so
                // restoring it does not trigger FreqValueChanged.
                _freqMHz.ValueChanged += FreqValueChanged;
                _subcarrier.ValueChanged += SubcarrierValueChanged;
                _merChecked.Click += MerOrTransferGraphClick;
                _transferChecked.Click += MerOrTransferGraphClick;
                Closing += WindowClosing;
                Closed += T2XpertWindowClosed;
                _resetButton.Click += ResetButtonClick;
                _adaptor.SelectionChanged += AdaptorSelectionChanged;
                _plpSelection.SelectionChanged += PlpSelectionChanged;
                _IpForwardingOption.Click += IpForwardingOptionClick;
                _T2miForwardingOption.Click += T2miForwardingOptionClick;
                _constellationSubCarrierOption.Click += SubcarrierOptionClick;
                _bandwidth.SelectionChanged += BandwidthSelectionChanged;

                DataContext = _dec.DemodData;

                string[] bandwidthlist;
                // The first option is formatted with the current culture so its decimal separator
                // matches the user's locale; the other options are whole numbers with the same
                // leading spaces.
                string stringb17 = String.Format(CultureInfo.CurrentCulture, "      {0:0.0}", 1.7);
                if (_dec._supports10MHz)
                {
                    bandwidthlist = new string[] { stringb17, "      5", "      6", "      7", "      8", "      10" };
                }
                else
                {
                    bandwidthlist = new string[] { stringb17, "      5", "      6", "      7", "      8" };
                }

                _bandwidth.ItemsSource = bandwidthlist;
                _adaptor.ItemsSource = _dec.DemodData.AdaptorList;
                _plpView._plpView.ItemsSource = _dec.PlpList;
                _plpSelection.ItemsSource = _dec.PlpList.PlpSelectionList;
                _irChart.InitIr();
                _merTransferChart.InitMer();
                _qamChart.InitQam();

                _graphTicker.DataValues = _dec.DemodData.LdpcGraphdata;

                // Stored value 1 stands for the 1.7 option. Any value not listed leaves nothing
                // selected, but it is still passed to Open. Setting SelectedIndex here does not
                // reopen the device, because the handler ignores changes made before the control
                // is loaded.
                if (Properties.Settings.Default.Bandwidth == 1)
                {
                    _bandwidth.SelectedIndex = 0;
                }
                else if (Properties.Settings.Default.Bandwidth == 5)
                {
                    _bandwidth.SelectedIndex = 1;
                }
                else if (Properties.Settings.Default.Bandwidth == 6)
                {
                    _bandwidth.SelectedIndex = 2;
                }
                else if (Properties.Settings.Default.Bandwidth == 7)
                {
                    _bandwidth.SelectedIndex = 3;
                }
                else if (Properties.Settings.Default.Bandwidth == 8)
                {
                    _bandwidth.SelectedIndex = 4;
                }
                else if (Properties.Settings.Default.Bandwidth == 10)
                {
                    _bandwidth.SelectedIndex = 5;
                }
                // The single initial open, using the frequency in hertz, the adaptor index and the
                // bandwidth value from settings.
                _dec.Open((long)(_freqMHz.Value * 1000000), _selectedDevice, Properties.Settings.Default.Bandwidth);
            }
            catch (ConfigurationErrorsException ex)
            {
                // Relies on the inner exception carrying the settings file name. That file is
                // deleted, a new instance of the executable is started, and this one shuts down.
                string filename = ((ConfigurationErrorsException)ex.InnerException).Filename;
                MessageBox.Show("T2Xpert has detected that your user settings file has become corrupted. This may be due to a crash or improper exiting of the program. T2Xpert must reset your user settings and restart in order to continue.","Corrupt user settings detected",MessageBoxButton.OK,MessageBoxImage.Error);
                File.Delete(filename);
                Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
        }

        #region event_handlers
        private static bool IsApplicationAlreadyRunning
        {
            get
            {
                // The count includes the current process, so more than one match means another
                // instance is running.
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    return true;
                }
                return false;
            }
        }

        private void T2XpertWindowClosed(object sender, EventArgs e)
        {
            if (_isLogEnabled)
            {
                // Blocks the UI thread for 2000 ms before the log writer and stream are closed.
                System.Threading.Thread.Sleep(2000);
                _writer.Close();
                _strm.Close();
            }
        }

        private void T2miForwardingOptionClick(object sender, RoutedEventArgs e)
        {
            // Checking T2-MI unchecks IP forwarding and shows the T2-MI option. Unchecking it
            // leaves IsT2miOptionVisible unchanged but still sets IsUdpBroadcasting to false.
            if (_T2miForwardingOption.IsChecked.Value)
            {
                _dec.DemodData.IsT2miOptionVisible = true;
                _IpForwardingOption.IsChecked = false;
            }
            _dec.IsUdpBroadcasting = _T2miForwardingOption.IsChecked.Value;
        }

        private void IpForwardingOptionClick(object sender, RoutedEventArgs e)
        {
            if (_IpForwardingOption.IsChecked.Value)
            {
                _T2miForwardingOption.IsChecked = false;
                _dec.DemodData.IsT2miOptionVisible = false;
            }
            _dec.IsUdpBroadcasting = _IpForwardingOption.IsChecked.Value;
            // Only this option is saved to settings; the T2-MI choice is not saved and starts
            // unchecked at the next launch.
            Properties.Settings.Default.IPForward = _dec.IsUdpBroadcasting;
        }

        private void MerOrTransferGraphClick(object sender, RoutedEventArgs e)
        {
            // Acts only when the mode actually changes, so clicking the option that is already
            // active does not reinitialise the chart.
            if (_merChecked.IsChecked == true && _dec.DemodData.IsMerGraphSelected == false)
            {
                _dec.DemodData.IsMerGraphSelected = true;
                _merTransferChart.InitMer();
            }
            else if (_transferChecked.IsChecked == true && _dec.DemodData.IsMerGraphSelected == true)
            {
                _dec.DemodData.IsMerGraphSelected = false;
                _merTransferChart.InitTransfer();
            }
        }

        private void PlpSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events before the control is loaded, cleared selections, and reselection of
            // the PLP already being decoded. A change from 0 to 3 calls ChangePlpForDecoding(3),
            // and selecting 3 again does nothing.
            if (_plpSelection.IsLoaded && _plpSelection.SelectedIndex != -1 && (int)_plpSelection.Items[_plpSelection.SelectedIndex] != _lastPlpId)
            {
                Console.WriteLine("plp selection changed {0}", (int)_plpSelection.Items[_plpSelection.SelectedIndex]);
                _dec.ChangePlpForDecoding((int)_plpSelection.Items[_plpSelection.SelectedIndex]);
                _lastPlpId = (int)_plpSelection.Items[_plpSelection.SelectedIndex];
            }
        }

        private void AdaptorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_adaptor.IsLoaded && _adaptor.SelectedIndex != -1)
            {
                Console.WriteLine("adaptor selection changed");
                _selectedDevice = _adaptor.SelectedIndex;
                // The demodulator is reopened on the new adaptor with the current frequency in
                // hertz and the stored bandwidth value.
                _dec.Close();
                _dec.Open((long)(_freqMHz.Value * 1000000), _selectedDevice, Properties.Settings.Default.Bandwidth);
            }
        }



        private void BandwidthSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bandwidth.IsLoaded && _bandwidth.SelectedIndex != -1)
            {
                Console.WriteLine("bandwidth selection changed");
                // Index 0 is stored as 1 because the 1.7 text is not an integer. The other
                // entries, such as "      8", parse to 8, since int.Parse allows leading spaces.
                if (_bandwidth.SelectedIndex == 0)
                {
                    Properties.Settings.Default.Bandwidth = 1;
                }
                else
                {
                    Properties.Settings.Default.Bandwidth = int.Parse((string)_bandwidth.SelectedValue, CultureInfo.InvariantCulture);
                }
                _dec.Close();
                _dec.Open((long)(_freqMHz.Value * 1000000), _selectedDevice, Properties.Settings.Default.Bandwidth);
            }
        }

        private void ResetButtonClick(object sender, RoutedEventArgs e)
        {
            _dec.ResetCounters();
        }

        /// <summary>
        /// The same logic as SubcarrierOptionClick: the subcarrier value is passed only when the
        /// option is checked, and 0 is passed otherwise.
        /// </summary>
        private void SubcarrierValueChanged(object sender, EventArgs e)
        {
            if (_constellationSubCarrierOption.IsChecked.Value)
            {
                _dec.ChangeConstellationMode(true, (int)_subcarrier.Value);
            }
            else
            {
                _dec.ChangeConstellationMode(false, 0);
            }
        }

        private void SubcarrierOptionClick(object sender, RoutedEventArgs e)
        {
            if (_constellationSubCarrierOption.IsChecked.Value)
            {
                _dec.ChangeConstellationMode(true, (int)_subcarrier.Value);
            }
            else
            {
                _dec.ChangeConstellationMode(false, 0);
            }
        }

        private void FreqValueChanged(object sender, EventArgs e)
        {
            // The setting is updated before retuning; a control value of 474.5 becomes 474500000
            // Hz.
            Properties.Settings.Default.Frequency = _freqMHz.Value * 1000000;
            _dec.SetFrequency((long)(_freqMHz.Value * 1000000));

        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Settings changed by the handlers are written to disk only here and in
            // UnhandledExceptionHandler.
            Properties.Settings.Default.Save();
            if (_dec != null)
            {
                _dec.Close();
            }
        }
        #endregion

        #region help_functions
        void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                // Concatenating InnerException adds its text, or nothing when it is null.
                MessageBox.Show("Please contact GarleRio with the following information:\n\n" + ex.Message + ex.InnerException, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Properties.Settings.Default.Save();
                if (_isLogEnabled)
                {
                    _writer.Close();
                    _strm.Close();
                }
                if (_dec != null)
                {
                    _dec.Close();
                }
                // Shutdown runs through Invoke because this handler can run on the thread that
                // raised the exception rather than the UI thread.
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    Application.Current.Shutdown();
                }));
            }
        }
        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
