/*
 * Holds demodulator readings, stream parameters and user settings for a WPF view to bind to.
 * Almost every setter stores its field and raises PropertyChanged with the property's name.
 * Settings that other code acts on also raise one of the custom setting events, and some are
 * written back to Settings.Default. Panel visibility is kept as the strings "Visible"/"Hidden",
 * with bool wrapper properties that translate to and from them. The T2MI and merge-common-PLP
 * options are coupled, so that showing the T2MI option hides the merge option.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.ComponentModel;
using T2Xpert.Properties;
using WPFTicker;

namespace T2Xpert
{
    public class DemodDataViewModel : INotifyPropertyChanged
    {
        private bool _isPlpMute;
        private bool _isMerGraphSelected;
        private bool _isMergeCommonPlp;
        private bool _isForceT2Lite;
        private int _maxLdpc;
        private int _maxAvgLdpc;
        /// <summary>
        /// These string flags are compared against "Hidden" by the bool wrappers further down, so
        /// any text other than "Hidden" counts as visible.
        /// </summary>
        private string _mergeOptionVisible = "Hidden";
        private string _forceT2LiteVisible = "Hidden";
        private string _t2miVisible = "Hidden";
        private string _t2miRateTooltip;
        /// <summary>
        /// "LightBlue" is the normal background; IsT2miRateOverflow treats any other value as an
        /// overflow.
        /// </summary>
        private string _t2miRateBackGround = "LightBlue";
        private bool _antennaPower;
        private bool _isT2miEnabled;
        private Visibility _isAntennaVisible = Visibility.Hidden;

        private float _rfLevel;
        private float _mer;
        /// <summary>
        /// The default rate is within the 0 to 100000000 range that the T2miRate setter enforces.
        /// </summary>
        private int _t2miRate = 40000000;
        private int _t2miPid = 100;
        private int _hwFifoOverflowCnt;
        private int _swFifoOverflowCnt;
        private int _hwFifo;
        private int _swFifo;
        private long _demodResetCnt;
        private string _ipAddress = "192.168.39.11";
        private float _cpuLoad;
        private bool _isUdpFieldsWritable = true;
        /// <summary>
        /// Exposed only through a getter, so binders and callers all share this one instance and
        /// change its contents rather than replacing it.
        /// </summary>
        private ObservableCollection<string> _adaptorList = new ObservableCollection<string>();
        private string _p1;
        private string _l1Pre;
        private string _l1Post;
        private float _freqOffset;
        private float _sampleOffset;
        private float _cn;
        private long _l1PreErrors;
        private long _l1PostErrors;
        private string _fft;
        private string _fef;
        private string _bwext;
        private string _pilotPattern;
        private int _numT2Frames;
        private int _numDataSymbols;
        private int _numSubslices;
        private string _miso;
        private string _guard;
        private string _mod;
        private string _papr;
        private int _cellId;
        private int _sysId;
        private int _networkId;
        private string _t2Version;
        private string _t2Lite;
        private string _t2Profile;
        private string _l1PostScrambling;
        private int _currentPlpId;
        private int _port;
        private long _dataPacketCount;
        private string _locked;
        private long _disConCount;
        private long _nullPacketCount;
        private float _postBchFrameErrorRate;
        private float _per;
        private float _preBitErrorRate;
        private string _ber;
        private string _berToolTip;
        private ThreadSafeObservableCollection<GraphDataItem> _ldpcData = new ThreadSafeObservableCollection<GraphDataItem>();
        private int _numberOfPLPs;
        private string _xpertStatus;

        /// <summary>
        /// Text tables in which an entry's position is its code, e.g. ModStr[2] is "16QAM" and
        /// PaprStr[3] is "ACE+TR".
        /// </summary>
        public string[] GuardStr = new[] { "1/128", "1/32", "1/16", "19/256", "1/8", "19/128", "1/4" };
        public string[] ModStr = new[] { "BPSK", "QPSK", "16QAM", "64QAM", "256QAM" };
        public string[] PaprStr = new[] { "None", "ACE", "TR", "ACE+TR" };

        /// <summary>
        /// These events are raised with null EventArgs, so handlers must read the new value back
        /// from this view model.
        /// </summary>
        public event EventHandler AntennaPowerSettingChanged;
        public event EventHandler MerTransferGraphSettingChanged;
        public event EventHandler MergeCommonPlpSettingChanged;
        public event EventHandler PlpMuteSettingChanged;
        public event EventHandler ForceT2LiteSettingChanged;
        public event EventHandler T2MiSettingChanged;

        /// <summary>
        /// The constructor writes persisted settings straight into the backing fields, so no
        /// setting events fire and nothing is written back to Settings while the object is built.
        /// XpertStatus is set through its setter so that StatusColor is computed from the start.
        /// </summary>
        public DemodDataViewModel()
        {
            _antennaPower = Settings.Default.AntennaPower;
            _isMergeCommonPlp = Settings.Default.MergeCommon;
            _maxAvgLdpc = Settings.Default.MaxAvgLdpc;
            _maxLdpc = Settings.Default.MaxLdpc;
            _ipAddress = Settings.Default.IPaddress;
            _isMerGraphSelected = true;
            _port = Settings.Default.Port;
            _ldpcData = new ThreadSafeObservableCollection<GraphDataItem>();
            PlpIdList = new List<PlpIdInfo>();

            XpertStatus = "OK";
        }
        
        /// <summary>
        /// The value must not be null, because Equals is called on it. Exactly "OK" gives a black
        /// StatusColor and any other text gives red; both properties are then announced.
        /// </summary>
        public string XpertStatus
        {
            get { return _xpertStatus; }
            set
            {
                _xpertStatus = value;

                StatusColor = _xpertStatus.Equals("OK") ? "Black" : "Red";

                OnPropertyChanged("XpertStatus");
                OnPropertyChanged("StatusColor");
            }
        }

        /// <summary>
        /// A plain auto-property: only the XpertStatus setter announces its changes, so assigning
        /// it directly does not update bindings.
        /// </summary>
        public string StatusColor { get; set; }

        public int CurrentPlpId
        {
            get { return _currentPlpId; }
            set
            {
                _currentPlpId = value;
                OnPropertyChanged("CurrentPlpId");
            }
        }

        /// <summary>
        /// Raises only MerTransferGraphSettingChanged and no PropertyChanged, so a bound control
        /// does not hear of changes made from code.
        /// </summary>
        public bool IsMerGraphSelected
        {
            get { return _isMerGraphSelected; }
            set
            {
                _isMerGraphSelected = value;
                if (MerTransferGraphSettingChanged != null) MerTransferGraphSettingChanged(this, null);
            }
        }

        /// <summary>
        /// A plain List, so adding or removing entries raises no collection notifications.
        /// </summary>
        public List<PlpIdInfo> PlpIdList { get; set; }

        public ThreadSafeObservableCollection<GraphDataItem> LdpcGraphdata
        {
            get { return _ldpcData; }
            set { _ldpcData = value; }
        }

        /// <summary>
        /// Effectively write-only: the getter always returns -1. Codes 0, 1 and 2 map to "V1.1.1",
        /// "V1.2.1" and "V1.3.1"; any other code is shown as its number, e.g. 5 becomes "5".
        /// </summary>
        public int T2VersionRaw
        {
            get { return -1; }
            set
            {
                switch (value)
                {
                    case 0:
                        T2Version = "V1.1.1";
                        break;
                    case 1:
                        T2Version = "V1.2.1";
                        break;
                    case 2:
                        T2Version = "V1.3.1";
                        break;
                    default:
                        T2Version = value.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                OnPropertyChanged("T2Version");
            }
        }

        public string T2Version
        {
            get { return _t2Version; }
            set
            {
                _t2Version = value;
                OnPropertyChanged("T2Version");
            }
        }

        public string T2Lite
        {
            get { return _t2Lite; }
            set
            {
                _t2Lite = value;
                OnPropertyChanged("T2Lite");
            }
        }

        public string T2Profile
        {
            get { return _t2Profile; }
            set
            {
                _t2Profile = value;
                OnPropertyChanged("T2Profile");
            }
        }

        public string L1PostScrambling
        {
            get { return _l1PostScrambling; }
            set
            {
                _l1PostScrambling = value;
                OnPropertyChanged("L1PostScrambling");
            }
        }

        public bool IsUdpFieldsWritable
        {
            get { return _isUdpFieldsWritable; }
            set
            {
                _isUdpFieldsWritable = value;
                OnPropertyChanged("IsUdpFieldsWritable");
            }
        }

        /// <summary>
        /// The merge option can be shown only while the T2MI option is hidden. For example, setting
        /// true while T2miOptionVisible is "Visible" still leaves it "Hidden".
        /// </summary>
        public bool IsMergeOptionVisible
        {
            get { return MergeOptionVisible != "Hidden"; }
            set
            {
                if (value && !IsT2miOptionVisible) MergeOptionVisible = "Visible";
                else MergeOptionVisible = "Hidden";
            }
        }

        public string MergeOptionVisible
        {
            get { return _mergeOptionVisible; }
            set
            {
                _mergeOptionVisible = value;
                OnPropertyChanged("MergeOptionVisible");
            }
        }

        /// <summary>
        /// Maps true to "Visible" and false to "Hidden". Unlike the merge option, this flag depends
        /// on no other option.
        /// </summary>
        public bool IsForceT2LiteVisible
        {
            get { return ForceT2LiteVisible != "Hidden"; }
            set
            {
                if (value) ForceT2LiteVisible = "Visible";
                else ForceT2LiteVisible = "Hidden";
            }
        }

        public string ForceT2LiteVisible
        {
            get { return _forceT2LiteVisible; }
            set
            {
                _forceT2LiteVisible = value;
                OnPropertyChanged("ForceT2LiteVisible");
            }
        }

        /// <summary>
        /// Showing the T2MI option also hides the merge option. Hiding it again does not bring the
        /// merge option back; IsMergeOptionVisible must be set again for that.
        /// </summary>
        public bool IsT2miOptionVisible
        {
            get { return T2miOptionVisible != "Hidden"; }
            set
            {
                if (value)
                {
                    T2miOptionVisible = "Visible";
                    MergeOptionVisible = "Hidden";
                }
                else T2miOptionVisible = "Hidden";
            }
        }

        public string T2miOptionVisible
        {
            get { return _t2miVisible; }
            set
            {
                _t2miVisible = value;
                OnPropertyChanged("T2miOptionVisible");
            }
        }

        /// <summary>
        /// Enabling clears the overflow highlight. A change for T2miRate is raised so that bindings
        /// re-read the rate after the enable state changes, and T2MiSettingChanged fires last,
        /// after the field is updated.
        /// </summary>
        public bool IsT2miEnabled
        {
            get { return _isT2miEnabled; }
            set
            {
                _isT2miEnabled = value;
                if (_isT2miEnabled) IsT2miRateOverflow = false;
                OnPropertyChanged("T2miRate");
                OnPropertyChanged("IsT2miEnabled");
                if (T2MiSettingChanged != null) T2MiSettingChanged(this, null);
            }
        }

        /// <summary>
        /// The value is saved to Settings before the event fires, so handlers that read
        /// Settings.Default.MergeCommon see the new value.
        /// </summary>
        public bool IsMergeCommonPlp
        {
            get { return _isMergeCommonPlp; }
            set
            {
                _isMergeCommonPlp = value;
                Settings.Default.MergeCommon = value;
                if (MergeCommonPlpSettingChanged != null) MergeCommonPlpSettingChanged(this, null);
                OnPropertyChanged("IsMergeCommonPlp");
            }
        }

        /// <summary>
        /// Read once from Settings in the constructor and never changed or announced after that.
        /// </summary>
        public int MaxAvgLdpc
        {
            get { return _maxAvgLdpc; }
        }

        public int MaxLdpc
        {
            get { return _maxLdpc; }
        }

        /// <summary>
        /// Like IsMergeCommonPlp, this writes Settings first, then notifies listeners, then the UI.
        /// </summary>
        public bool AntennaPower
        {
            get { return _antennaPower; }
            set
            {
                Settings.Default.AntennaPower = value;
                _antennaPower = value;
                if (AntennaPowerSettingChanged != null) AntennaPowerSettingChanged(this, null);
                OnPropertyChanged("AntennaPower");
            }
        }

        /// <summary>
        /// Uses the WPF Visibility enum directly, unlike the string-based visibility flags above.
        /// </summary>
        public Visibility IsAntennaVisible
        {
            get { return _isAntennaVisible; }
            set
            {
                _isAntennaVisible = value;
                OnPropertyChanged("IsAntennaVisible");
            }
        }

        /// <summary>
        /// Not saved to Settings, unlike AntennaPower and IsMergeCommonPlp, so it starts false on
        /// each construction.
        /// </summary>
        public bool IsForceT2Lite
        {
            get { return _isForceT2Lite; }
            set
            {
                _isForceT2Lite = value;
                if (ForceT2LiteSettingChanged != null) ForceT2LiteSettingChanged(this, null);       
                OnPropertyChanged("IsForceT2Lite");
            }
        }

        public bool IsPlpMute
        {
            get { return _isPlpMute; }
            set
            {
                _isPlpMute = value;
                if (PlpMuteSettingChanged != null) PlpMuteSettingChanged(this, null);
                OnPropertyChanged("IsPlpMute");
            }
        }

        /// <summary>
        /// Read-only reference. Entries are added to or removed from the shared collection, and the
        /// view hears of them through ObservableCollection's own notifications.
        /// </summary>
        public ObservableCollection<string> AdaptorList
        {
            get { return _adaptorList; }
        }

        /// <summary>
        /// The measurement setters from here on store the value as given and notify, with no range
        /// check or conversion.
        /// </summary>
        public float RFLevel
        {
            get { return _rfLevel; }
            set
            {
                _rfLevel = value;
                OnPropertyChanged("RFLevel");
            }
        }

        public float MER
        {
            get { return _mer; }
            set
            {
                _mer = value;
                OnPropertyChanged("MER");
            }
        }
           
        public int HwFifoOverflowCnt
        {
            get { return _hwFifoOverflowCnt; }
            set
            {
                _hwFifoOverflowCnt = value;
                OnPropertyChanged("HwFifoOverflowCnt");
            }
        }

        public int SwFifoOverflowCnt
        {
            get { return _swFifoOverflowCnt; }
            set
            {
                _swFifoOverflowCnt = value;
                OnPropertyChanged("SwFifoOverflowCnt");
            }
        }

        public int HwFifo
        {
            get { return _hwFifo; }
            set
            {
                _hwFifo = value;
                OnPropertyChanged("HwFifo");
            }
        }

        public int SwFifo
        {
            get { return _swFifo; }
            set
            {
                _swFifo = value;
                OnPropertyChanged("SwFifo");
            }
        }

        public long DemodResetCnt
        {
            get { return _demodResetCnt; }
            set
            {
                _demodResetCnt = value;
                OnPropertyChanged("DemodResetCnt");
            }
        }

        /// <summary>
        /// Saved to Settings on every assignment, with no format check on the text.
        /// </summary>
        public string IPaddress
        {
            get { return _ipAddress; }
            set
            {
                _ipAddress = value;
                Settings.Default.IPaddress = value;
                OnPropertyChanged("IPaddress");
            }
        }

        /// <summary>
        /// Out-of-range values throw before anything is stored, so both the field and Settings keep
        /// their previous port. For example, 70000 throws and 65535 is accepted.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set
            {
                if ((value > 65535) || (value < 0)) throw (new IndexOutOfRangeException("invalid port number, valid range is 0 - 65535"));
                _port = value;
                Settings.Default.Port = value;
                OnPropertyChanged("Port");
            }
        }

        /// <summary>
        /// Valid PIDs are 0 to 8190 inclusive. Only an accepted value raises T2MiSettingChanged; a
        /// rejected one leaves the PID as it was.
        /// </summary>
        public int T2miPid
        {
            get { return _t2miPid; }
            set
            {
                if ((value > 8190) || (value < 0)) throw (new IndexOutOfRangeException("invalid pid, valid range is 0-8190"));
                _t2miPid = value;
                OnPropertyChanged("T2miPid");
                if (T2MiSettingChanged != null) T2MiSettingChanged(this, null);
            }
        }

        public string T2miRateToolTip
        {
            get { return _t2miRateTooltip; }
            set
            {
                _t2miRateTooltip = value;
                OnPropertyChanged("T2miRateToolTip");
            }
        }

        /// <summary>
        /// On a rejected value the tooltip is set to the valid range first and the exception
        /// follows, so the field and the event stay untouched. With en-US culture, 150000000
        /// produces "Valid range is 0 bps - 100,000,000 bps".
        /// </summary>
        public int T2miRate
        {
            get { return _t2miRate; }
            set
            {
                if ((value > 100000000) || (value < 0))
                {
                    // The custom format 0,0 groups the digits by thousands with the current
                    // culture's separator.
                    T2miRateToolTip = string.Format(CultureInfo.CurrentCulture, "Valid range is 0 bps - {0:0,0} bps", 100000000);
                    throw(new IndexOutOfRangeException());
                }
                _t2miRate = value;
                OnPropertyChanged("T2miRate");
                if (T2MiSettingChanged != null) T2MiSettingChanged(this, null);
            }
        }

        /// <summary>
        /// The overflow state lives only in the background colour. True sets it to red along with
        /// the "too low" tooltip. False restores light blue but leaves the tooltip text as it was.
        /// </summary>
        public bool IsT2miRateOverflow
        {
            get { return T2miRateBackGround != "LightBlue"; }
            set
            {
                if (value)
                {
                    T2miRateBackGround = "Red";
                    T2miRateToolTip = "T2MI rate too low";
                }
                else T2miRateBackGround = "LightBlue";
            }
        }

        public string T2miRateBackGround
        {
            get { return _t2miRateBackGround; }
            set
            {
                _t2miRateBackGround = value;
                OnPropertyChanged("T2miRateBackGround");
            }
        }

        public float CpuLoad
        {
            get { return _cpuLoad; }
            set
            {
                _cpuLoad = value;
                OnPropertyChanged("CpuLoad");
            }
        }

        /// <summary>
        /// The P1, L1Pre and L1Post signalling summaries are kept as ready-made text; this class
        /// does not parse them.
        /// </summary>
        public string P1
        {
            get { return _p1; }
            set
            {
                _p1 = value;
                OnPropertyChanged("P1");
            }
        }

        public string L1Pre
        {
            get { return _l1Pre; }
            set
            {
                _l1Pre = value;
                OnPropertyChanged("L1Pre");
            }
        }

        public string L1Post
        {
            get { return _l1Post; }
            set
            {
                _l1Post = value;
                OnPropertyChanged("L1Post");
            }
        }

        public float FreqOffset
        {
            get { return _freqOffset; }
            set
            {
                _freqOffset = value;
                OnPropertyChanged("FreqOffset");
            }
        }

        public float SampleOffset
        {
            get { return _sampleOffset; }
            set
            {
                _sampleOffset = value;
                OnPropertyChanged("SampleOffset");
            }
        }

        public float CN
        {
            get { return _cn; }
            set
            {
                _cn = value;
                OnPropertyChanged("CN");
            }
        }

        public long L1PreErrors
        {
            get { return _l1PreErrors; }
            set
            {
                _l1PreErrors = value;
                OnPropertyChanged("L1PreErrors");
            }
        }

        public long L1PostErrors
        {
            get { return _l1PostErrors; }
            set
            {
                _l1PostErrors = value;
                OnPropertyChanged("L1PostErrors");
            }
        }

        public string FFT
        {
            get { return _fft; }
            set
            {
                _fft = value;
                OnPropertyChanged("FFT");
            }
        }

        public string FEF
        {
            get { return _fef; }
            set
            {
                _fef = value;
                OnPropertyChanged("FEF");
            }
        }

        public string BWext
        {
            get { return _bwext; }
            set
            {
                _bwext = value;
                OnPropertyChanged("BWext");
            }
        }

        public string PilotPattern
        {
            get { return _pilotPattern; }
            set
            {
                _pilotPattern = value;
                OnPropertyChanged("PilotPattern");
            }
        }

        public int NumT2Frames
        {
            get { return _numT2Frames; }
            set
            {
                _numT2Frames = value;
                OnPropertyChanged("NumT2Frames");
            }
        }

        public int NumDataSymbols
        {
            get { return _numDataSymbols; }
            set
            {
                _numDataSymbols = value;
                OnPropertyChanged("NumDataSymbols");
            }
        }

        public int NumSubslices
        {
            get { return _numSubslices; }
            set
            {
                _numSubslices = value;
                OnPropertyChanged("NumSubslices");
            }
        }

        public string MISO
        {
            get { return _miso; }
            set
            {
                _miso = value;
                OnPropertyChanged("MISO");
            }
        }

        /// <summary>
        /// Holds display text. The GuardStr table above gives the text for each guard interval
        /// code, if callers use it.
        /// </summary>
        public string GuardInterval
        {
            get { return _guard; }
            set
            {
                _guard = value;
                OnPropertyChanged("GuardInterval");
            }
        }

        public string L1Modulation
        {
            get { return _mod; }
            set
            {
                _mod = value;
                OnPropertyChanged("L1Modulation");
            }
        }

        public string PAPR
        {
            get { return _papr; }
            set
            {
                _papr = value;
                OnPropertyChanged("PAPR");
            }
        }

        public int CellId
        {
            get { return _cellId; }
            set
            {
                _cellId = value;
                OnPropertyChanged("CellId");
            }
        }

        public int NetworkId
        {
            get { return _networkId; }
            set
            {
                _networkId = value;
                OnPropertyChanged("NetworkId");
            }
        }

        public int SysId
        {
            get { return _sysId; }
            set
            {
                _sysId = value;
                OnPropertyChanged("SysId");
            }
        }

        public long DataPacketCount
        {
            get { return _dataPacketCount; }
            set
            {
                _dataPacketCount = value;
                OnPropertyChanged("DataPacketCount");
            }
        }

        /// <summary>
        /// Lock state is kept as display text, not a bool, so bindings show whatever string the
        /// caller supplies.
        /// </summary>
        public string Locked
        {
            get { return _locked; }
            set
            {
                _locked = value;
                OnPropertyChanged("Locked");
            }
        }

        public long DisConCount
        {
            get { return _disConCount; }
            set
            {
                _disConCount = value;
                OnPropertyChanged("DisConCount");
            }
        }

        public long NullPacketCount
        {
            get { return _nullPacketCount; }
            set
            {
                _nullPacketCount = value;
                OnPropertyChanged("NullPacketCount");
            }
        }

        public float PostBchFrameErrorRate
        {
            get { return _postBchFrameErrorRate; }
            set
            {
                _postBchFrameErrorRate = value;
                OnPropertyChanged("PostBchFrameErrorRate");
            }
        }

        public float PreBitErrorRate
        {
            get { return _preBitErrorRate; }
            set
            {
                _preBitErrorRate = value;
                OnPropertyChanged("PreBitErrorRate");
            }
        }

        public float PER
        {
            get { return _per; }
            set
            {
                _per = value;
                OnPropertyChanged("PER");
            }
        }

        /// <summary>
        /// BER is a preformatted string, unlike the numeric PER and PreBitErrorRate, and has its
        /// own tooltip in BerToolTip.
        /// </summary>
        public string BER
        {
            get { return _ber; }
            set
            {
                _ber = value;
                OnPropertyChanged("BER");
            }
        }

        public string BerToolTip
        {
            get { return _berToolTip; }
            set
            {
                _berToolTip = value;
                OnPropertyChanged("BerToolTip");
            }
        }

        public int NumberOfPLPs
        {
            get { return _numberOfPLPs; }
            set
            {
                _numberOfPLPs = value;
                OnPropertyChanged("NumberOfPLPs");
            }
        }

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising safe when nothing is subscribed. The string
        /// names passed in must match the property names exactly, or bindings will not refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
