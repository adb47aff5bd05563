/*
 * Runs a DTAPI advanced demodulator as a DVB-T2 receiver and feeds its output both to the screen
 * and to a UDP output on a local network interface. The constructor lists licensed receivers. Open
 * attaches one, configures it through DemodInit and starts three worker threads. Transport packets
 * from stream id 1 go into a circular FIFO that UdpThread drains into the NIC output. Measurement
 * callbacks copy MER, transfer function, impulse response and constellation samples into point
 * arrays shared under _graphUpdateMutex, which GuiThread turns into chart updates, while Capture
 * polls statistics about once per second. Most demodulator calls hold _demodMutex, and Close sets
 * the exit event of all three threads before stopping and detaching the receiver.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DTAPINET;
using DVBDECWRAPPER;
using WPFTicker;
using System.Diagnostics;
using System.Globalization;

namespace T2Xpert
{
    /// <summary>
    /// One instance is built with the UI dispatcher and the main window. Its constructor only scans
    /// hardware and fills the adaptor list; reception starts with Open and ends with Close, and the
    /// public stream methods act on whatever licensed object the decoder wrapper holds at that
    /// moment.
    /// </summary>
    public class DemodHandler
    {
        /// <summary>
        /// Capacity of the circular buffer between the packet callback and the UDP thread.
        /// </summary>
        private const int UDPFIFOSIZE = 8388560;
        /// <summary>
        /// Stream ids used to tell callbacks apart. The PLP stream and the T2-MI stream share id 1,
        /// so only one of them can be open at a time.
        /// </summary>
        private const int PLP_TS_STREAM_ID = 1;
        /// <summary>
        /// NewPlotDataCallback routes measurement data by these ids: 2 to the constellation, 3 and
        /// 4 to channel 0 and 1 of the MER or transfer function plot, 5 and 6 to channel 0 and 1 of
        /// the impulse response plot.
        /// </summary>
        private const int CONSTEL_STREAM_ID = 2;
        /// <summary>
        /// Id 3 carries the MER curve or the channel 0 transfer function, depending on
        /// IsMerGraphSelected; only the transfer function mode also opens id 4.
        /// </summary>
        private const int MER_TF_STREAM1_ID = 3;
        private const int MER_TF_STREAM2_ID = 4;
        private const int IR_STREAM1_ID = 5;
        private const int IR_STREAM2_ID = 6;

        /// <summary>
        /// Statistic indizes
        /// </summary>
        private enum IDX
        {
            /// <summary>
            /// Each member is the slot of one DtStatistic in the array that CollectStatisticData
            /// passes to GetStatistics. The order fixes the array layout, and STATCOUNT, being
            /// last, equals the number of statistics and sizes the array.
            /// </summary>
            RFLEVEL,
            SNR,
            MER,
            L1,
            LDPC,
            MA,
            RELOCK,
            PLPBLOCKS,
            L1POSTERR,
            L1PREERR,
            T2MIOVF,
            LOCK,
            BER,
            STATCOUNT
        }

        #region Private Fields

        /// <summary>
        /// Rolling per-poll history of LDPC iteration average, maximum and minimum. The three lists
        /// get one entry each per poll and lose their first entry together, so equal positions
        /// always belong to the same poll.
        /// </summary>
        private List<float> _ldpcHisAvg = new List<float>();
        private List<float> _ldpcHisMin = new List<float>();
        private List<float> _ldpcHisMax = new List<float>();
        /// <summary>
        /// Same rolling scheme for the PLP block counts reported per poll, used for the block
        /// history average, maximum and minimum.
        /// </summary>
        private List<int> _blocksHisAvg = new List<int>();
        private List<int> _blocksHisMin = new List<int>();
        private List<int> _blocksHisMax = new List<int>();
        /// <summary>
        /// Raw LDPC counters of up to 1000 polls. The first entry is the baseline for the post-BCH
        /// frame error rate, so clearing the list starts a new measuring window on the next poll.
        /// </summary>
        private List<DtDemodLdpcStats> _ldpcStatsHistory = new List<DtDemodLdpcStats>();
        /// <summary>
        /// Receivers that passed the capability and license filter in the constructor, in the same
        /// order as AdaptorList; Open uses a position in that list to find the serial and port.
        /// </summary>
        private List<DtHwFuncDesc> _hwDemodFuncs = new List<DtHwFuncDesc>();
        /// <summary>
        /// Holds the licensed demodulator object. Open fills it through TestT2License; the other
        /// methods fetch it with GetT2LicensedObj and return early when it is null.
        /// </summary>
        private DvbDec _dvbDec;
        /// <summary>
        /// Written by NewPacketCallback and read by UdpThread; no other code touches its contents.
        /// </summary>
        private CircBuf _udpFifo;
        /// <summary>
        /// Common PLP id last used for a merge re-open, or -1 when none has been used since capture
        /// started, L1 was lost or the T2-Lite setting changed.
        /// </summary>
        private int _lastCommonPlpId = -1;
        /// <summary>
        /// Constellation source chosen by ChangeConstellationMode. While _isConstlPerSubcarrier is
        /// false, DemodSetNewPlpId reopens the constellation for each new PLP; while true, the
        /// subcarrier stays selected.
        /// </summary>
        private int _constlSubcarrier;
        /// <summary>
        /// Read without a lock by the packet callback and UdpThread; only the IsUdpBroadcasting
        /// setter writes it.
        /// </summary>
        private bool _isUdpEnabled;
        private bool _isConstlPerSubcarrier;
        /// <summary>
        /// Serialises calls on the demodulator object and guards the LDPC and block histories. C#
        /// locks are reentrant for the owning thread, so the Demod helpers that lock again can be
        /// called from methods that already hold it.
        /// </summary>
        private object _demodMutex = new object();
        /// <summary>
        /// Guards the PlotPoints arrays and their update flags, which the measurement callbacks
        /// write and GuiThread reads and clears.
        /// </summary>
        private object _graphUpdateMutex = new object();
        /// <summary>
        /// Request to empty the constellation list. Several threads set it; GuiThread clears it
        /// after emptying the list.
        /// </summary>
        private bool _clearGraphData;
        private Thread _captureThread;
        /// <summary>
        /// The _prev fields keep the last raw counter value read from the demodulator, and the
        /// _reset fields keep the baseline subtracted before display. ResetCounters copies each
        /// _prev value into its _reset baseline so the displayed count restarts at zero.
        /// </summary>
        private int _prevRelockCnt;
        private int _resetRelockCnt;
        private int _prevL1PreErrorCnt;
        private int _resetL1PreErrorCnt;
        private int _prevL1PostErrorCnt;
        private int _resetL1PostErrorCnt;
        private Thread _udpThread;
        private Thread _guiThread;
        private DemodDataViewModel _demodData;
        private PlpListViewModel _plpList;
        private SyncEvents _syncEventsCapture;
        private SyncEvents _syncEventsUdp;
        private SyncEvents _syncEventsGraph;
        private NicOutpHandler _nicOutpHandler;
        /// <summary>
        /// Bandwidth and frequency of the current tuning, kept so
        /// ForceT2LiteSettingChangedEventHandler can run DemodInit again with the same values; Open
        /// sets both, DemodSetNewFreq updates only the frequency.
        /// </summary>
        private int _bandwidth;
        private long _freq;
        private T2XpertWindow _window;
        /// <summary>
        /// Array index is the diversity channel, 0 or 1, derived from the stream id in
        /// NewPlotDataCallback.
        /// </summary>
        private PlotPoints[] _merTransferPoints = new PlotPoints[2];
        private PlotPoints[] _irPoints = new PlotPoints[2];
        private PlotPoints _qamPoints = new PlotPoints();
        private DateTime _lastGraphUpdate = DateTime.MinValue;
        /// <summary>
        /// Wall-clock time and process CPU time at the previous statistics poll. They give the
        /// interval for the CPU load and, through _lastTime, also pace Capture to about one poll
        /// per second.
        /// </summary>
        private DateTime _lastTime = DateTime.Now;
        private double _lastCpu = Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
        /// <summary>
        /// Set by Open from the device type number and subtype of the attached adaptor.
        /// </summary>
        public bool _supports10MHz;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// The DemodHandler Constructor.
        /// </summary>
        public DemodHandler(Dispatcher disp, T2XpertWindow window)
        {
            _window = window;
            _plpList = new PlpListViewModel(disp);
            _demodData = new DemodDataViewModel();
            _merTransferPoints[0] = new PlotPoints();
            _merTransferPoints[1] = new PlotPoints();
            _irPoints[0] = new PlotPoints();
            _irPoints[1] = new PlotPoints();

            // One SyncEvents object per worker thread; each thread waits on its own event array,
            // so exiting or waking one thread does not affect the others.
            _udpFifo = new CircBuf(UDPFIFOSIZE);
            _syncEventsCapture = new SyncEvents();
            _syncEventsUdp = new SyncEvents();
            _syncEventsGraph = new SyncEvents();

            _nicOutpHandler = new NicOutpHandler();
            _dvbDec = new DvbDec();

            // Each setting change in the view model is forwarded to a handler here that
            // reconfigures streams, antenna power or the whole receiver.
            _demodData.MergeCommonPlpSettingChanged += new EventHandler(MergeCommonPlpSettingChangedEventHandler);
            _demodData.AntennaPowerSettingChanged += new EventHandler(AntennaPowerSettingChangedEventHandler);
            _demodData.T2MiSettingChanged += new EventHandler(T2MiSettingChangedHandler);
            _demodData.MerTransferGraphSettingChanged += new EventHandler(MerTransferGraphSettingChangedHandler);
            _demodData.PlpMuteSettingChanged += new EventHandler(PlpMuteSettingChangedEventHandler);
            _demodData.ForceT2LiteSettingChanged += new EventHandler(ForceT2LiteSettingChangedEventHandler);
            // The Force T2-Lite option starts visible and off; CollectStatisticData later hides it
            // when a valid L1-pre reports a T2 version of 1 or lower.
            _demodData.IsForceT2LiteVisible = true;
            _demodData.IsForceT2Lite = false;

            // At most 100 hardware functions are scanned. Only DVB-T2 receivers with advanced
            // demodulation and a valid T2 license are listed, and list position plus one is shown
            // as the adaptor number.
            DtHwFuncDesc[] hwFuncDescArray = new DtHwFuncDesc[100];
            int hwFuncCount = 0;

            // DtapiHwFuncScan is given the array length as capacity and reports in hwFuncCount how
            // many entries it filled; only that many entries are examined below.
            DtGlobal.DtapiHwFuncScan(hwFuncDescArray.Length, ref hwFuncCount, hwFuncDescArray);

            _hwDemodFuncs.Clear();
            var adaptorNumber = 1;
            for (int i = 0; i < hwFuncCount; i++)
            {
                if ((hwFuncDescArray[i].m_Flags & DTAPI.CAP_RX_DVBT2) == DTAPI.CAP_RX_DVBT2 &&
                    (hwFuncDescArray[i].m_Flags & DTAPI.CAP_RX_ADV) == DTAPI.CAP_RX_ADV &&
                    _dvbDec.TestT2License(hwFuncDescArray[i].m_DvcDesc.m_Serial, null))
                {
                    // The description text from DtapiDtHwFuncDesc2String, with a capacity of 256,
                    // follows the running number. Example: the second receiver that passes the
                    // filter is listed as "2: " followed by its description, and sits at index 1
                    // of _hwDemodFuncs.
                    string dtapiString = "";
                    DtGlobal.DtapiDtHwFuncDesc2String(hwFuncDescArray[i], 0, ref dtapiString, 256);
                    _demodData.AdaptorList.Add(adaptorNumber.ToString(CultureInfo.InvariantCulture) + ": " + dtapiString);
                    _hwDemodFuncs.Add(hwFuncDescArray[i]);
                    adaptorNumber += 1;
                }
            }
        }

        public PlpListViewModel PlpList
        {
            get
            {
                return _plpList;
            }
        }

        public DemodDataViewModel DemodData
        {
            get
            {
                return _demodData;
            }
        }

        /// <summary>
        /// Turning UDP output on starts the NIC output with the address and port from the view
        /// model, turning it off stops it; the UDP address and port fields are editable only while
        /// output is off.
        /// </summary>
        public bool IsUdpBroadcasting
        {
            get
            {
                return this._isUdpEnabled;
            }

            set
            {
                _demodData.IsUdpFieldsWritable = !value;
                Console.WriteLine("udp selection changed");
                // UDP is marked disabled while the NIC output is started or stopped, so the packet
                // callback and UDP thread skip data during the change.
                this._isUdpEnabled = false;

                if (value == true)
                {
                    _nicOutpHandler.StartUdpLocalNic(_demodData.IPaddress, _demodData.Port);
                }
                else
                {
                    _nicOutpHandler.StopUdpLocalNic();
                }

                // With T2-MI on, the UDP rate is set from the configured T2-MI rate plus 1 %,
                // because the TS rate paths in DemodInit, DemodSetNewFreq and
                // OutputRateChangedCallback skip rate updates in that mode. Example: a T2miRate of
                // 10000000 gives 10100000.
                if (_demodData.IsT2miEnabled)
                {
                    _nicOutpHandler.SetUdpLocalNicBitrate((int)(_demodData.T2miRate * 1.01));
                }

                this._isUdpEnabled = value;
            }
        }

        /// <summary>
        /// Switches the constellation stream between one data subcarrier and the current PLP. The
        /// close and reopen happen under _demodMutex so no other demodulator call can run between
        /// them.
        /// </summary>
        public void ChangeConstellationMode(bool isPerSubcarier, int subcarrier)
        {
            _constlSubcarrier = subcarrier;
            _isConstlPerSubcarrier = isPerSubcarier;

            // Clearing is requested before the stream is reopened, so old points from the other
            // mode are not mixed into the plot.
            _clearGraphData = true;
            _syncEventsGraph.NewItemEvent.Set();

            lock (_demodMutex)
            {
                DemodCloseQamPlot();
                // Per-subcarrier mode passes the subcarrier number with the CONSTEL_DATA source;
                // PLP mode passes the current PLP id with the CONSTEL_PLP source.
                if (_isConstlPerSubcarrier)
                {
                    DemodOpenQamPlot(false, _constlSubcarrier);
                }
                else
                {
                    DemodOpenQamPlot(true, _demodData.CurrentPlpId);
                }
            }
        }

        /// <summary>
        /// Zeroes the displayed relock and L1 error counts without touching the hardware counters,
        /// by moving each baseline to the last raw value. Example: a raw relock count of 7 at reset
        /// and 9 at a later poll shows 2.
        /// </summary>
        public void ResetCounters()
        {
            lock (_demodMutex)
            {
                _resetRelockCnt = _prevRelockCnt;
                _resetL1PreErrorCnt = _prevL1PreErrorCnt;
                _resetL1PostErrorCnt = _prevL1PostErrorCnt;
                _demodData.DemodResetCnt = 0;
                // Clearing the LDPC history makes the next poll the new baseline, so the frame
                // error rate starts again from 0.
                _ldpcStatsHistory.Clear();
                _demodData.PostBchFrameErrorRate = 0;
            }
        }

        /// <summary>
        /// Switches decoding to plpId and discards all histories, trend data and plot points of the
        /// previous PLP, so averages and graphs never mix two PLPs.
        /// </summary>
        public void ChangePlpForDecoding(int plpId)
        {
            lock (_demodMutex)
            {
                // The PLP table is cleared before the stream is reopened, so it no longer shows
                // the old PLP while the new one starts.
                PlpList.ClearAll();
                ReInitDemodulator(plpId);
                _demodData.IsPlpMute = false;
                _demodData.LdpcGraphdata.Clear();
                _lastGraphUpdate = DateTime.MinValue;
                _ldpcHisAvg.Clear();
                _ldpcHisMin.Clear();
                _ldpcHisMax.Clear();
                _blocksHisAvg.Clear();
                _blocksHisMin.Clear();
                _blocksHisMax.Clear();
                _ldpcStatsHistory.Clear();
            }
            lock (_graphUpdateMutex)
            {
                // The point arrays are emptied and flagged as updated, so the GUI thread draws
                // empty charts until the new PLP sends data.
                Array.Resize<DtComplexFloat>(ref _qamPoints._points, 0);
                Array.Resize<DtComplexFloat>(ref _irPoints[0]._points, 0);
                Array.Resize<DtComplexFloat>(ref _irPoints[1]._points, 0);
                Array.Resize<DtComplexFloat>(ref _merTransferPoints[0]._points, 0);
                Array.Resize<DtComplexFloat>(ref _merTransferPoints[1]._points, 0);
                _qamPoints._pointsUpdate = true;
                _irPoints[0]._pointsUpdate = true;
                _irPoints[1]._pointsUpdate = true;
                _merTransferPoints[0]._pointsUpdate = true;
                _merTransferPoints[1]._pointsUpdate = true;
                _clearGraphData = true;
            }
            // The event is set after _graphUpdateMutex is released, so GuiThread can take the lock
            // straight away when it wakes.
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Configures and starts reception in a fixed order: stop, set DVB-T2 bandwidth and
        /// profile, set the tuner frequency, register the three callbacks, open the PLP, MER,
        /// impulse response and constellation streams, then run. Each failing step is only printed
        /// and the following steps still run.
        /// </summary>
        public void DemodInit(int plpId, long rfFreq, int bandwidth, bool liteProfile)
        {
            int tsRateBps = 0;
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                // Without a licensed object the method leaves at once, so tsRateBps stays 0 and
                // the UDP rate is not changed.
                if (licObj == null)
                {
                    return;
                }

                // An unknown bandwidth value falls back to 8 MHz after the message is logged.
                int bwIndex = DtDemodParsDvbT2.BW_8MHz;

                // Example: a bandwidth of 7 selects BW_7MHz and 10 selects BW_10MHz; a value such
                // as 9 prints a message and keeps BW_8MHz.
                switch(bandwidth)
                {
                    case 1:
                        bwIndex = DtDemodParsDvbT2.BW_1MHz;
                        break;
                    case 5:
                        bwIndex = DtDemodParsDvbT2.BW_5MHz;
                        break;
                    case 6:
                        bwIndex = DtDemodParsDvbT2.BW_6MHz;
                        break;
                    case 7:
                        bwIndex = DtDemodParsDvbT2.BW_7MHz;
                        break;
                    case 8:
                        bwIndex = DtDemodParsDvbT2.BW_8MHz;
                        break;
                    case 10:
                        bwIndex = DtDemodParsDvbT2.BW_10MHz;
                        break;
                    default:
                        Console.WriteLine("Invalid bandwidth");
                        break;
                }

                // The receiver is stopped before demodulation parameters, frequency and callbacks
                // are changed, and it runs again only after all streams are opened.
                if (licObj.SetRxControl(DTAPI.RXCTL_STOP) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                // Only the modulation type, bandwidth and profile are set on the new parameter
                // objects before they are applied.
                DtDemodPars dtDemodPars = new DtDemodPars();
                dtDemodPars.SetModType(DtDemodPars.DEMODMOD_DVBT2);
                DtDemodParsDvbT2 dtDemodParsDvbT2 = dtDemodPars.DvbT2();
                dtDemodParsDvbT2.m_Bandwidth = bwIndex;
                dtDemodParsDvbT2.m_T2Profile = liteProfile ? DtDemodParsDvbT2.T2_PROFILE_LITE : DtDemodParsDvbT2.T2_PROFILE_BASE;

                if (licObj.SetDemodControl(dtDemodPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetDemodControl failed");
                }

                if (licObj.SetTunerFrequency(rfFreq) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetTunerFrequency failed");
                }

                // Packets, output rate changes and measurement samples each arrive through their
                // own callback, and all three tell streams apart by the stream id in
                // DtStreamSelPars.
                if (licObj.RegisterCallback(new DtAdvDemod.DtWriteStreamFunc(NewPacketCallback)) !=
                    DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }

                if (licObj.RegisterCallback(new DtAdvDemod.DtOutputRateChangedFunc(OutputRateChangedCallback)) !=
                    DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }

                if (licObj.RegisterCallback(new DtAdvDemod.DtWriteMeasFunc(NewPlotDataCallback)) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }


                // The PLP stream opens for the current PLP with the current merge setting; the
                // constellation first opens for PLP index 0 until ChangeConstellationMode or
                // DemodSetNewPlpId reopens it.
                DemodOpenPlpStream(_demodData.CurrentPlpId, _demodData.IsMergeCommonPlp);
                DemodOpenMerPlot();
                DemodOpenImpRespPlot();
                DemodOpenQamPlot(true, 0);

                if (licObj.SetRxControl(DTAPI.RXCTL_RUN) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                // The TS rate of stream id 1 is read only after RXCTL_RUN. If the read fails,
                // tsRateBps stays 0 and the UDP rate is left as it was.
                if (licObj.GetTsRateBps(PLP_TS_STREAM_ID, ref tsRateBps) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("GetTsRateBps failed");
                }
            }
            // TSRateBps=0 is reported if mer tranfer curve data stream is selected
            if (tsRateBps > 0 && !_demodData.IsT2miEnabled)
            {
                // lock udp rate to TS rate
                _nicOutpHandler.SetUdpLocalNicBitrate((int)(tsRateBps * 1.01));
            }
        }

        /// <summary>
        /// Only stops reception under _demodMutex; it does not close streams or detach, so Close
        /// detaches the port afterwards and ForceT2LiteSettingChangedEventHandler can follow it
        /// with DemodInit.
        /// </summary>
        public void DemodUninit()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                if (licObj.SetRxControl(DTAPI.RXCTL_STOP) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }
            }
        }

        /// <summary>
        /// Retunes without reopening any stream: stop, set frequency, clear all flags, run, then
        /// read the TS rate to pace UDP output. _freq is stored before the license check, so it
        /// holds the requested frequency even when no demodulator object exists.
        /// </summary>
        public void DemodSetNewFreq(long rfFreq)
        {
            int tsRateBps = 0;
            lock (_demodMutex)
            {
                _freq = rfFreq;

                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                if (licObj.SetRxControl(DTAPI.RXCTL_STOP) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                DTAPI_RESULT result = licObj.SetTunerFrequency(rfFreq);

                if (result != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetTunerFrequency failed");
                }

                // All flags are cleared after retuning.
                result = licObj.ClearFlags(-1);

                if (result != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("ClearFlags failed");
                }

                if (licObj.SetRxControl(DTAPI.RXCTL_RUN) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                // As in DemodInit, a failed rate read leaves tsRateBps at 0 and the UDP rate
                // unchanged.
                if (licObj.GetTsRateBps(PLP_TS_STREAM_ID, ref tsRateBps) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("GetTsRateBps failed");
                }
            }

            // TSRateBps=0 is reported if mer tranfer curve data stream is selected
            if (tsRateBps > 0 && !_demodData.IsT2miEnabled)
            {
                // lock udp rate to TS rate
                _nicOutpHandler.SetUdpLocalNicBitrate((int)(tsRateBps * 1.01));
            }
        }

        // When this method is called, the PLP stream and the constellation stream have to be closed and 
        // then reopened with the newly aquired PLP ID
        public void DemodSetNewPlpId(int plpId, int plpIndex)
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                // With T2-MI on, stream 1 carries T2-MI, so the PLP stream is left alone.
                if (_demodData.IsT2miEnabled == false)
                {
                    DemodClosePlpT2miStream();
                    DemodOpenPlpStream(plpId, _demodData.IsMergeCommonPlp);
                }

                // In per-subcarrier mode the constellation does not follow the PLP, so the
                // subcarrier stream stays open.
                if (_isConstlPerSubcarrier == false)
                {
                    DemodCloseQamPlot();
                    DemodOpenQamPlot(true, plpId);
                }
            }
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Closes stream id 1, which is the PLP stream or the T2-MI stream, whichever is open
        /// there.
        /// </summary>
        private void DemodClosePlpT2miStream()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                if (licObj.CloseStream(PLP_TS_STREAM_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream failed");
                }
            }
        }

        /// <summary>
        /// Opens stream id 1 as DVB-T2 transport output for plpId. With commonPlp set, the common
        /// PLP id field is MERGE_COMMON_PLP, otherwise NORMAL_PLP. DemodSetNewPlpId closes id 1
        /// before calling this.
        /// </summary>
        private void DemodOpenPlpStream(int plpId, bool commonPlp)
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                DtDvbT2StreamSelPars dvbT2StreamSelPars = new DtDvbT2StreamSelPars();
                dvbT2StreamSelPars.m_PlpId = plpId;
                if (commonPlp == true)
                {
                    dvbT2StreamSelPars.m_CommonPlpId = DtDvbT2StreamSelPars.MERGE_COMMON_PLP;
                }
                else
                {
                    dvbT2StreamSelPars.m_CommonPlpId = DtDvbT2StreamSelPars.NORMAL_PLP;
                }

                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_DvbT2 = dvbT2StreamSelPars;
                streamSel.m_Id = PLP_TS_STREAM_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_DVBT2;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }
            }
        }

        /// <summary>
        /// Opens stream id 1 as T2-MI output with the given output PID and TS rate, in place of the
        /// PLP stream; T2MiSettingChangedHandler closes id 1 first.
        /// </summary>
        private void DemodOpenT2MiStream(int pid, int rate)
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                DtT2MiStreamSelPars dtT2MiStreamSelPars = new DtT2MiStreamSelPars();
                dtT2MiStreamSelPars.m_T2MiOutPid = pid;
                dtT2MiStreamSelPars.m_T2MiTsRate = rate;
                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_T2Mi = dtT2MiStreamSelPars;
                streamSel.m_Id = PLP_TS_STREAM_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_T2MI0;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }
            }
        }

        /// <summary>
        /// Closes ids 3 and 4 so that either the MER plot or the transfer function plots can be
        /// opened next; each failed close is only printed.
        /// </summary>
        private void DemodCloseMerTransferPlot()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                // Close stream1
                if (licObj.CloseStream(MER_TF_STREAM1_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream1 failed");
                }

                // Close stream2
                if (licObj.CloseStream(MER_TF_STREAM2_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream2 failed");
                }
            }
        }

        /// <summary>
        /// MER samples arrive on id 3 every 200 ms and are drawn as channel 0 of the MER/transfer
        /// chart, with the point index as X.
        /// </summary>
        private void DemodOpenMerPlot()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                // open stream1
                DtMerPars merPars = new DtMerPars();
                merPars.m_Period = 200; // period [ms]
                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_Mer = merPars;
                streamSel.m_Id = MER_TF_STREAM1_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_MER;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }
            }
        }

        /// <summary>
        /// Opens one transfer function stream per diversity channel, channel 0 on id 3 and channel
        /// 1 on id 4, both with a 200 ms period.
        /// </summary>
        private void DemodOpenTransferPlots()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                // open stream1
                DtTransFuncPars transfunPars = new DtTransFuncPars();
                transfunPars.m_Period = 200; // period [ms]
                transfunPars.m_Channel = 0;
                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_TransFunc = transfunPars;
                streamSel.m_Id = MER_TF_STREAM1_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_TRANSFUN;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream1 failed");
                }
                // open stream2
                transfunPars.m_Channel = 1;
                // The same selection object is reused for the second stream; only the channel and
                // the id change before the second open.
                streamSel.m_Id = MER_TF_STREAM2_ID;
                streamSel.m_TransFunc = transfunPars;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream2 failed");
                }
            }
        }

        private void DemodCloseImpRespPlot()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                //Close stream1
                if (licObj.CloseStream(IR_STREAM1_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream1 failed");
                }

                //Close stream2
                if (licObj.CloseStream(IR_STREAM2_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream2 failed");
                }
            }
        }

        /// <summary>
        /// Opens one impulse response stream per diversity channel, channel 0 on id 5 and channel 1
        /// on id 6, both with a 200 ms period.
        /// </summary>
        private void DemodOpenImpRespPlot()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                // open stream1
                DtImpRespPars impRespPars = new DtImpRespPars();
                impRespPars.m_Period = 200; // period [ms]
                impRespPars.m_Channel = 0;
                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_ImpResp = impRespPars;
                streamSel.m_Id = IR_STREAM1_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_IMPRESP;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream1 failed");
                }

                // open stream2
                impRespPars.m_Channel = 1;
                streamSel.m_Id = IR_STREAM2_ID;
                streamSel.m_ImpResp = impRespPars;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream2 failed");
                }
            }
        }

        private void DemodCloseQamPlot()
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                //Close stream
                if (licObj.CloseStream(CONSTEL_STREAM_ID) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream failed");
                }
            }
        }

        /// <summary>
        /// plp selects the source: true takes points of the PLP given by carrierOrPlpIdx, false
        /// takes points of that data subcarrier. Each period delivers up to 1000 points to
        /// NewPlotDataCallback.
        /// </summary>
        private void DemodOpenQamPlot(bool plp, int carrierOrPlpIdx)
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }

                DtConstelPars constelPars = new DtConstelPars();
                constelPars.m_Period = 200; // period [ms]
                constelPars.m_MaxNumPoints = 1000; // number of points
                constelPars.m_Index = carrierOrPlpIdx; // index for stream source (plp,subcarrier)
                constelPars.m_ConstellationType = plp ? DTAPI.CONSTEL_PLP : DTAPI.CONSTEL_DATA; // constellation source (plp,subcarrier)
                DtStreamSelPars streamSel = new DtStreamSelPars();
                streamSel.m_Constel = constelPars;
                streamSel.m_Id = CONSTEL_STREAM_ID;
                streamSel.m_StreamType = DtStreamType.STREAM_CONSTEL;

                if (licObj.OpenStream(streamSel) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }
            }
        }

        /// <summary>
        /// Attaches the adaptor at position funIdx of AdaptorList, applies device-specific options
        /// and LDPC limits, runs DemodInit, attaches the NIC output and starts the UDP, GUI and
        /// capture threads. The exit events are reset first, so new threads do not see an exit
        /// request left over from an earlier Close.
        /// </summary>
        public void Open(long freq, int funIdx, int bandwidth)
        {
            // Reused for the driver version and then the library version, four numbers each.
            int[] versions = new int[4];
            _bandwidth = bandwidth;
            _freq = freq;
            _syncEventsUdp.ExitThreadEvent.Reset();
            _syncEventsGraph.ExitThreadEvent.Reset();
            _syncEventsCapture.ExitThreadEvent.Reset();

            PlpList.ClearAll();

            // funIdx indexes the filtered list built in the constructor, in the order shown in
            // AdaptorList.
            long serial = _hwDemodFuncs[funIdx].m_DvcDesc.m_Serial;
            int port = _hwDemodFuncs[funIdx].m_Port;

            DtAdvDemod licObj = new DtAdvDemod();

            // TestT2License fills licObj when the serial holds a valid license; without one, Open
            // prints a message and returns before DemodInit and before any thread starts.
            if (!_dvbDec.TestT2License(serial, licObj))
            {
                Console.WriteLine("No valid license");
                return;
            }

            // The DtDevice is attached for the duration of Open only, to give AttachToPort a
            // device and to read type, subtype and firmware version; it is detached at the end.
            var device = new DtDevice();
            device.AttachToSerial(serial);

            // A failed attach is only printed; setup continues with the remaining steps.
            if (licObj.AttachToPort(device, port) != DTAPI_RESULT.DTAPI_OK)
            {
                Console.WriteLine("Attaching to demodulator failed");
            }

            // Antenna power can be switched only on type 2135. Elsewhere the control is hidden.
            if (device.TypeNumber() == 2135)
            {
                _demodData.IsAntennaVisible = Visibility.Visible;
                // The antenna power saved in the application settings is applied at start; later
                // changes go through AntennaPowerSettingChangedEventHandler.
                if (T2Xpert.Properties.Settings.Default.AntennaPower == true)
                {
                    licObj.SetAntPower(1);
                }
                else
                {
                    licObj.SetAntPower(0);
                }
            }
            else
            {
                _demodData.IsAntennaVisible = Visibility.Hidden;
            }

            // 10 MHz bandwidth is offered only for type 2131 with sub-type 0.
            if (device.m_DvcDesc.m_TypeNumber == 2131 && device.m_DvcDesc.m_SubType < 1)
            {
                _supports10MHz = true;
            }
            else
            {
                _supports10MHz = false;
            }
        
            // The two LDPC iteration limits, average and per block, are taken from the view model
            // and set in one SetPars call before DemodInit starts reception.
            DtPar[] pars = new DtPar[2];
            pars[0] = new DtPar();
            pars[0].SetId(DtAdvDemod.PARID_LDPCAVGITERMAX);
            pars[0].SetValue(_demodData.MaxAvgLdpc);
            pars[1] = new DtPar();
            pars[1].SetId(DtAdvDemod.PARID_LDPCITERMAX);
            pars[1].SetValue(_demodData.MaxLdpc);
            
            licObj.SetPars(2, pars);

            DemodInit(_demodData.CurrentPlpId, freq, _bandwidth, _demodData.IsForceT2Lite);

            DtGlobal.DtapiGetDeviceDriverVersion(0, ref versions[0], ref versions[1], ref versions[2], ref versions[3]);
            Console.WriteLine("Using DTA1xx.sys version {0}.{1}.{2}.{3}", versions[0], versions[1], versions[2],
                versions[3]);
            DtGlobal.DtapiGetVersion(ref versions[0], ref versions[1], ref versions[2], ref versions[3]);
            Console.WriteLine("Using dtAPI version {0}.{1}.{2}.{3}", versions[0], versions[1], versions[2],
                versions[3]);
            Console.WriteLine("firmware version {0}", device.FirmwareVersion());
            // The NIC output is attached before the UDP thread starts writing to it, and UDP
            // output is started here only if broadcasting was already switched on.
            _nicOutpHandler.Attach();

            // Enable UDP if requested
            if (IsUdpBroadcasting)
            {
                _nicOutpHandler.StartUdpLocalNic(_demodData.IPaddress, _demodData.Port);
            }

            // The UDP and GUI threads are background threads and end with the process even if
            // their exit events are never set.
            _udpThread = new Thread(UdpThread);
            _udpThread.IsBackground = true;
            _udpThread.Start();

            _guiThread = new Thread(GuiThread);
            _guiThread.IsBackground = true;
            _guiThread.Start();

            _captureThread = new Thread(Capture);
            // The capture thread is not a background thread, so Close must signal it to stop.
            _captureThread.Start();

            device.Detach();
        }

        /// <summary>
        /// freq is in Hz; the message divides by 1000 to print kHz. Example: 474000000 prints
        /// 474000.
        /// </summary>
        public void SetFrequency(long freq)
        {
            Console.WriteLine("Tuning port 1, {0} kHhz", freq / 1000);
            DemodSetNewFreq(freq);
        }

        /// <summary>
        /// Signals all three worker threads, waits up to two seconds for capture, then stops and
        /// detaches the demodulator and detaches the NIC output. Without a licensed object it
        /// returns after signalling, leaving the NIC output attached.
        /// </summary>
        public void Close()
        {
            _syncEventsCapture.ExitThreadEvent.Set();
            _syncEventsUdp.ExitThreadEvent.Set();
            _syncEventsGraph.ExitThreadEvent.Set();

            // Close waits up to two seconds for capture to stop before the demodulator is stopped
            // and detached.
            _captureThread.Join(2000);

            DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
            if (licObj == null)
            {
                return;
            }

            if (licObj != null && licObj.IsAttached())
            {
                // DemodUninit stops reception before the port is detached with ATTACH_ACTIVE.
                DemodUninit();
                licObj.Detach(DTAPI.ATTACH_ACTIVE);
            }

            if (_nicOutpHandler != null)
            {
                _nicOutpHandler.Detach();
            }
        }

        /// <summary>
        /// Sets a new PLP for the demodulator to decode
        ///    
        /// The thread safety is made with the _demodMutex in this function
        /// </summary>
        /// <param name="plpId">Id of the PLP that should be decoded</param>
        private void ReInitDemodulator(int plpId)
        {
            // PlpIdList is filled from L1-post on each poll. When it is empty the call does
            // nothing. When the id is not found, the id itself is passed as the index.
            Console.WriteLine("plp: {0} ", _demodData.PlpIdList.Count);
            if (_demodData != null && _demodData.PlpIdList.Count != 0)
            {
                int plpIndex = plpId;
                // Example: if L1-post lists PLP ids 0, 3 and 5 and plpId is 5, plpIndex becomes 2,
                // the position stored in PlpIdInfo when the list was built.
                PlpIdInfo plp = _demodData.PlpIdList.Find(p => p.PlpId == plpId);
                if (plp != null)
                {
                    plpIndex = plp.PlpIdx;
                }
                // Holding _demodMutex here keeps the close and reopen in DemodSetNewPlpId as one
                // step for other threads.
                lock (_demodMutex)
                {
                    Console.WriteLine("change plp Id into: {0} ", plpId);
                    DemodSetNewPlpId(plpId, plpIndex);
                }
            }
        }

        /// <summary>
        /// Continuesly updates the screen with the desired statistic data
        /// </summary>
        private void CollectStatisticData()
        {
            // Runs on the capture thread about once per second. It requests all statistics in one
            // call, converts each one that was read, updates the view models and PLP table, and
            // handles L1 loss at the end.
            Process thisProc = Process.GetCurrentProcess();
            DTAPI_RESULT res;
            // On the first call the interval and CPU time count from construction of this object,
            // because _lastTime and _lastCpu are set then.
            var interval = (DateTime.Now - _lastTime).TotalMilliseconds;
            _lastTime = DateTime.Now;
            var cpu = thisProc.TotalProcessorTime.TotalMilliseconds;
            // CPU load is process CPU time used since the previous sample divided by elapsed wall
            // time and by core count. Example: 400 ms of CPU over a 1000 ms interval on 4 cores
            // gives 0.1, shown as 10 %.
            var cpuLoad = (cpu - _lastCpu) / interval / Environment.ProcessorCount;
            _demodData.CpuLoad = (float)(cpuLoad * 100);
            _lastCpu = cpu;

            // idx is the current PLP id; the MER, LDPC, MA layer, PLP block and BER statistics are
            // requested for that PLP through m_IdXtra[0].
            int idx = _demodData.CurrentPlpId;
            // The array is sized by STATCOUNT and each slot is addressed through IDX, so a new
            // statistic needs an enum member before STATCOUNT and its slot filled here.
            DtStatistic[] statArray = new DtStatistic[(int)IDX.STATCOUNT];
            statArray[(int)IDX.RFLEVEL] = new DtStatistic();
            statArray[(int)IDX.RFLEVEL].SetId(DtAdvDemod.STATID_RFLEVEL);
            statArray[(int)IDX.SNR] = new DtStatistic();
            statArray[(int)IDX.SNR].SetId(DtAdvDemod.STATID_SNR_DVBT2);
            statArray[(int)IDX.MER] = new DtStatistic();
            statArray[(int)IDX.MER].SetId(DtAdvDemod.STATID_MER_DVBT2);
            statArray[(int)IDX.MER].m_IdXtra[0] = idx; // Plp [sub-]slice
            statArray[(int)IDX.L1] = new DtStatistic();
            statArray[(int)IDX.L1].SetId(DtAdvDemod.STATID_L1DATA_DVBT2);
            statArray[(int)IDX.LDPC] = new DtStatistic();
            statArray[(int)IDX.LDPC].SetId(DtAdvDemod.STATID_LDPC);
            statArray[(int)IDX.LDPC].m_IdXtra[0] = idx;
            statArray[(int)IDX.MA] = new DtStatistic();
            statArray[(int)IDX.MA].SetId(DtAdvDemod.STATID_DVBT2_MALAYER);
            statArray[(int)IDX.MA].m_IdXtra[0] = idx;
            statArray[(int)IDX.RELOCK] = new DtStatistic();
            statArray[(int)IDX.RELOCK].SetId(DtAdvDemod.STATID_DEMOD_RESET_CNT);
            statArray[(int)IDX.PLPBLOCKS] = new DtStatistic();
            statArray[(int)IDX.PLPBLOCKS].SetId(DtAdvDemod.STATID_PLPBLOCKS);
            statArray[(int)IDX.PLPBLOCKS].m_IdXtra[0] = idx;
            statArray[(int)IDX.L1POSTERR] = new DtStatistic();
            statArray[(int)IDX.L1POSTERR].SetId(DtAdvDemod.STATID_L1POST_ERRCNT);
            statArray[(int)IDX.L1PREERR] = new DtStatistic();
            statArray[(int)IDX.L1PREERR].SetId(DtAdvDemod.STATID_L1PRE_ERRCNT);
            statArray[(int)IDX.T2MIOVF] = new DtStatistic();
            statArray[(int)IDX.T2MIOVF].SetId(DtAdvDemod.STATID_OVERFLOW);
            statArray[(int)IDX.LOCK] = new DtStatistic();
            statArray[(int)IDX.LOCK].SetId(DtAdvDemod.STATID_LOCK);
            statArray[(int)IDX.BER] = new DtStatistic();
            statArray[(int)IDX.BER].SetId(DtAdvDemod.STATID_BER);
            statArray[(int)IDX.BER].m_IdXtra[0] = idx;

            // GetStatistics fills all entries in one call under the lock. Each entry then reports
            // its own result through GetValue, so one unreadable statistic does not hide the
            // others.
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }
                res = licObj.GetStatistics((int)IDX.STATCOUNT, statArray);
            }

            // When the whole request fails, only the CPU load set above changes for this poll.
            if (res != DTAPI_RESULT.DTAPI_OK)
            {
                Console.WriteLine("GetStatistics Error: {0} ", res);
                return;
            }

            int rflevel = -1;
            res = statArray[(int)IDX.RFLEVEL].GetValue(ref rflevel);

            // The raw RF level is offset by 488 and scaled by ten before display. Example: a raw
            // value of 188 becomes (188 - 488) / 10 = -30.0. When the statistic cannot be read,
            // -100 is shown instead.
            _demodData.RFLevel = (res == DTAPI_RESULT.DTAPI_OK) ? (rflevel - 488) / 10f : -100;

            int snr = 0;
            res = statArray[(int)IDX.SNR].GetValue(ref snr);
            // SNR and MER are both divided by ten before display and shown as 0 when unreadable.
            // Example: a raw MER of 253 shows 25.3.
            _demodData.CN = (res == DTAPI_RESULT.DTAPI_OK) ? snr / 10f : 0;

            int mer = 0;
            res = statArray[(int)IDX.MER].GetValue(ref mer);
            _demodData.MER = (res == DTAPI_RESULT.DTAPI_OK) ? mer / 10f : 0;

            DtDvbT2DemodL1Data dtDemodL1Data = new DtDvbT2DemodL1Data();
            res = statArray[(int)IDX.L1].GetValue(dtDemodL1Data);
            bool l1Ok = res == DTAPI_RESULT.DTAPI_OK;

            DtDemodLdpcStats dtDemodLdpcStats = new DtDemodLdpcStats();
            res = statArray[(int)IDX.LDPC].GetValue(ref dtDemodLdpcStats);
            bool statLdpcOk = res == DTAPI_RESULT.DTAPI_OK;

            DtDemodMaLayerData dtDemodMaLayerData = new DtDemodMaLayerData();
            res = statArray[(int)IDX.MA].GetValue(ref dtDemodMaLayerData);
            bool statMaOk = res == DTAPI_RESULT.DTAPI_OK;

            int demodResetCnt = 0;
            res = statArray[(int)IDX.RELOCK].GetValue(ref demodResetCnt);
            bool statResetCnt = res == DTAPI_RESULT.DTAPI_OK;

            DtDemodPlpBlocks dtDemodPlpBlocks = new DtDemodPlpBlocks();
            res = statArray[(int)IDX.PLPBLOCKS].GetValue(ref dtDemodPlpBlocks);
            bool statPlpBlocks = res == DTAPI_RESULT.DTAPI_OK;

            int l1PostErrCnt = 0;
            res = statArray[(int)IDX.L1POSTERR].GetValue(ref l1PostErrCnt);
            bool statL1PostErr = res == DTAPI_RESULT.DTAPI_OK;

            int l1PreErrCnt = 0;
            res = statArray[(int)IDX.L1PREERR].GetValue(ref l1PreErrCnt);
            bool statL1PreErr = res == DTAPI_RESULT.DTAPI_OK;

            int t2miOvf = 0;
            res = statArray[(int)IDX.T2MIOVF].GetValue(ref t2miOvf);
            bool statOvf = res == DTAPI_RESULT.DTAPI_OK;

            bool statLock = false;
            res = statArray[(int)IDX.LOCK].GetValue(ref statLock);
            statLock &= res == DTAPI_RESULT.DTAPI_OK;

            double statBer = 0d;
            res = statArray[(int)IDX.BER].GetValue(ref statBer);

            // A failed BER read shows -1 rather than 0, so it cannot be mistaken for an error-free
            // reading.
            if (res == DTAPI_RESULT.DTAPI_OK)
            {
                _demodData.PreBitErrorRate = (float)statBer;
            }
            else
            {
                _demodData.PreBitErrorRate = -1;
            }

            lock (_demodMutex)
            {
                if (statLdpcOk)
                {
                    _ldpcStatsHistory.Add(dtDemodLdpcStats);
                    // With one poll per second, 1000 samples span about 1000 seconds.
                    if (_ldpcStatsHistory.Count > 1000)
                    {
                        _ldpcStatsHistory.RemoveAt(0);
                    }

                    // The frame error rate covers the window from the oldest kept sample to the
                    // current one, up to 1000 samples. Example: 5000 more FEC blocks and 5 more
                    // uncorrectable blocks since the oldest sample give a rate of 0.001.
                    long deltaSuccessfulFrames = (dtDemodLdpcStats.m_FecBlocksCount - _ldpcStatsHistory[0].m_FecBlocksCount);
                    long deltaUnSuccessfulFrames = (dtDemodLdpcStats.m_UncorrFecBlocksCount - _ldpcStatsHistory[0].m_UncorrFecBlocksCount);
                    // A negative delta means the demodulator counters went back, for example after a
                    // relock. The window is then dropped and -1 is shown until a new baseline exists.
                    if (deltaSuccessfulFrames < 0 || deltaUnSuccessfulFrames < 0)
                    {
                        _ldpcStatsHistory.Clear();
                        _demodData.PostBchFrameErrorRate = -1;
                    }
                    else if (deltaSuccessfulFrames > 0)
                    {
                        _demodData.PostBchFrameErrorRate = (float)((double)deltaUnSuccessfulFrames / deltaSuccessfulFrames);
                    }
                    else
                    {
                        // When no new blocks arrived in the window, 0 is shown rather than dividing by
                        // zero.
                        _demodData.PostBchFrameErrorRate = 0;
                    }
                }
                else
                {
                    // A failed LDPC read also drops the window; the next successful read becomes
                    // the only entry, gives deltas of 0 and shows 0.
                    _ldpcStatsHistory.Clear();
                    _demodData.PostBchFrameErrorRate = -1;
                }
            }

            var plpInfo = new PlpInfoViewModel();
            plpInfo.Id = _demodData.CurrentPlpId;

            // LDPC-Iterations
            if (statLdpcOk)
            {
                float avg = 0;
                // The average iteration count divides by m_FecBlocksCount1 and is left at 0 when
                // that count is 0, so the division never runs on zero.
                if (dtDemodLdpcStats.m_FecBlocksCount1 > 0)
                {
                    avg = (float)dtDemodLdpcStats.m_FecBlocksItCount / dtDemodLdpcStats.m_FecBlocksCount1;
                }
                plpInfo.LDPCAvg = avg;
                plpInfo.LDPCMin = dtDemodLdpcStats.m_FecBlocksItMin;
                plpInfo.LDPCMax = dtDemodLdpcStats.m_FecBlocksItMax;

                
                lock (_demodMutex)
                {
                    // A reading with -1 in any of the three values is left out of the history.
                    if (plpInfo.LDPCAvg != -1 && plpInfo.LDPCMin != -1 && plpInfo.LDPCMax != -1)
                    {
                        _ldpcHisAvg.Add(plpInfo.LDPCAvg);
                        _ldpcHisMax.Add(plpInfo.LDPCMax);
                        _ldpcHisMin.Add(plpInfo.LDPCMin);
                    }
                    // The history lists are trimmed only at exactly 60 entries. This holds them at 59
                    // entries, because each pass adds at most one.
                    if (_ldpcHisAvg.Count == 60)
                    {
                        _ldpcHisAvg.RemoveAt(0);
                        _ldpcHisMax.RemoveAt(0);
                        _ldpcHisMin.RemoveAt(0);
                    }
                }

                float hAvg = 0;
                float hMax = 0;
                // hMin starts at 1000, so any sample below 1000 replaces it. With an empty history
                // the value is not used, because the count check below skips it.
                float hMin = 1000;
                // The sums and extremes are taken under the lock because ChangePlpForDecoding can
                // clear the same lists from the UI side.
                lock (_demodMutex)
                {
                    foreach (float i in _ldpcHisAvg)
                    {
                        hAvg += i;
                    }
                    foreach (float i in _ldpcHisMax)
                    {
                        hMax = i > hMax ? i : hMax;
                    }
                    foreach (float i in _ldpcHisMin)
                    {
                        hMin = i < hMin ? i : hMin;
                    }
                }
                if (_ldpcHisAvg.Count != 0)
                {
                    // Example: history averages 4, 5 and 6 give 5, and history maxima 9 and 12
                    // give a history maximum of 12.
                    plpInfo.LDPCHisAvg = hAvg / _ldpcHisAvg.Count;
                    plpInfo.LDPCHisMax = hMax;
                    plpInfo.LDPCHisMin = hMin;
                    // One point is added to the LDPC trend graph per minute. DateTime.MinValue
                    // forces an immediate first point after a PLP change. The graph keeps at most
                    // 119 points, about two hours.
                    if (_lastGraphUpdate == DateTime.MinValue || DateTime.Now - _lastGraphUpdate >= TimeSpan.FromSeconds(60))
                    {
                        GraphDataItem data = new GraphDataItem();
                        data.DataValue = plpInfo.LDPCHisAvg;
                        data.DataValueMax = plpInfo.LDPCHisMax;
                        data.TimeSampled = DateTime.Now;
                        _demodData.LdpcGraphdata.Add(data);
                        while (_demodData.LdpcGraphdata.Count >= 120)
                        {
                            _demodData.LdpcGraphdata.RemoveAt(0);
                        }
                        _lastGraphUpdate = DateTime.Now;
                    }
                }
            }
            else
            {
                plpInfo.LDPCAvg = -1;
                plpInfo.LDPCMin = -1;
                plpInfo.LDPCMax = -1;
                plpInfo.LDPCHisAvg = -1;
                plpInfo.LDPCHisMax = -1;
                plpInfo.LDPCHisMin = -1;
            }

            // PLP Blocks
            if (statPlpBlocks)
            {
                plpInfo.BlocksMax = dtDemodPlpBlocks.m_NumBlocksMax;
                plpInfo.BlocksMin = dtDemodPlpBlocks.m_NumBlocksMin;
                // BlocksAvg is the integer midpoint of the reported minimum and maximum, not an
                // average over frames. Example: minimum 10 and maximum 13 give 11.
                plpInfo.BlocksAvg = (plpInfo.BlocksMax + plpInfo.BlocksMin) / 2;
                // The block histories follow the same add and trim rules as the LDPC histories,
                // with -1 readings left out.
                lock (_demodMutex)
                {
                    if (plpInfo.BlocksMax != -1 && plpInfo.BlocksMin != -1)
                    {
                        _blocksHisAvg.Add(plpInfo.BlocksAvg);
                        _blocksHisMin.Add(plpInfo.BlocksMin);
                        _blocksHisMax.Add(plpInfo.BlocksMax);
                    }
                    if (_blocksHisAvg.Count == 60)
                    {
                        _blocksHisAvg.RemoveAt(0);
                        _blocksHisMin.RemoveAt(0);
                        _blocksHisMax.RemoveAt(0);
                    }

                    int hAvg = 0;
                    int hMax = 0;
                    int hMin = 1000;
                    foreach (int i in _blocksHisAvg)
                    {
                        hAvg += i;
                    }
                    foreach (int i in _blocksHisMax)
                    {
                        hMax = i > hMax ? i : hMax;
                    }
                    foreach (int i in _blocksHisMin)
                    {
                        hMin = i < hMin ? i : hMin;
                    }
                    if (_blocksHisAvg.Count != 0)
                    {
                        // This is integer division, so the block history average is truncated.
                        // Example: a sum of 599 over 60 samples gives 9.
                        plpInfo.BlocksHisAvg = hAvg / _blocksHisAvg.Count;
                        plpInfo.BlocksHisMax = hMax;
                        plpInfo.BlocksHisMin = hMin;
                    }
                }
            }

            if (statResetCnt)
            {
                // The displayed count is the hardware counter minus the baseline taken by
                // ResetCounters. If the hardware counter falls below that baseline, it has
                // restarted, so the baseline moves down to keep the displayed value non-negative.
                if (demodResetCnt < _resetRelockCnt)
                {
                    _resetRelockCnt = demodResetCnt;
                }
                _demodData.DemodResetCnt = demodResetCnt - _resetRelockCnt;
                _prevRelockCnt = demodResetCnt;
            }

            if (statL1PreErr)
            {
                // Same baseline rule as the relock count: a raw value below the baseline lowers
                // the baseline, so the displayed count never goes negative.
                if (l1PreErrCnt < _resetL1PreErrorCnt)
                {
                    _resetL1PreErrorCnt = l1PreErrCnt;
                }
                _demodData.L1PreErrors = l1PreErrCnt - _resetL1PreErrorCnt;
                _prevL1PreErrorCnt = l1PreErrCnt;
            }

            if (statL1PostErr)
            {
                // Same baseline rule for the L1-post error count.
                if (l1PostErrCnt < _resetL1PostErrorCnt)
                {
                    _resetL1PostErrorCnt = l1PostErrCnt;
                }
                _demodData.L1PostErrors = l1PostErrCnt - _resetL1PostErrorCnt;
                _prevL1PostErrorCnt = l1PostErrCnt;
            }

            // added two checks to give some reserve for the T2-mi overflow
            if (statOvf && t2miOvf > 100)
            {
                // An overflow count above 100 stops UDP output through the IsUdpBroadcasting
                // setter, switches T2-MI off in the view model and raises the overflow flag shown
                // to the user.
                IsUdpBroadcasting = false;
                _demodData.IsT2miEnabled = false;
                _demodData.IsT2miRateOverflow = true;
            }

            // All frame parameters are reset to "N/A" or -1 first, so values from an earlier lock
            // never remain shown when the L1 sections are not valid.
            _demodData.FFT = "N/A";
            _demodData.MISO = "N/A";
            _demodData.FEF = "N/A";
            _demodData.NumT2Frames = -1;
            _demodData.NumDataSymbols = -1;
            _demodData.NumSubslices = -1;
            _demodData.GuardInterval = "N/A";
            _demodData.BWext = "N/A";
            _demodData.PilotPattern = "N/A";
            _demodData.L1Modulation = "N/A";
            _demodData.PAPR = "N/A";
            _demodData.T2VersionRaw = -1;
            _demodData.T2Lite = "N/A";
            _demodData.T2Profile = "N/A";
            _demodData.L1PostScrambling = "N/A";
            _demodData.CellId = 0;
            _demodData.NetworkId = 0;
            _demodData.SysId = 0;

            _demodData.P1 = l1Ok && dtDemodL1Data.m_P1.m_Valid ? "Locked" : "Unlocked";
            _demodData.L1Pre = l1Ok && dtDemodL1Data.m_L1Pre.m_Valid ? "Locked" : "Unlocked";
            _demodData.L1Post = l1Ok && dtDemodL1Data.m_L1Post.m_Valid ? "Locked" : "Unlocked";

            // P1 fields are filled only when P1 is valid; otherwise FFT, MISO, FEF and profile
            // keep the N/A set above.
            if (l1Ok && dtDemodL1Data.m_P1.m_Valid)
            {
                // m_FftMode is treated as a power of two in K. Example: a mode of 5 is shown as
                // "32K".
                int fftMode = 1 << dtDemodL1Data.m_P1.m_FftMode;
                _demodData.FFT = fftMode.ToString(CultureInfo.InvariantCulture) + "K";
                _demodData.MISO = dtDemodL1Data.m_P1.m_Miso == 1 ? "MISO" : "SISO";
                _demodData.FEF = dtDemodL1Data.m_P1.m_Fef == (int)DtDvbT2DemodL1P1.FEF_PRESENT ? "Yes" : "No";
                _demodData.T2Profile = dtDemodL1Data.m_P1.m_T2Profile == DtDvbT2DemodL1P1.T2_PROFILE_BASE ? "Base" : "Lite";
            }

            if (l1Ok && dtDemodL1Data.m_L1Pre.m_Valid)
            {
                _demodData.BWext = dtDemodL1Data.m_L1Pre.m_BwtExt == 1 ? "Yes" : "No";
                _demodData.CellId = dtDemodL1Data.m_L1Pre.m_CellId;
                _demodData.NetworkId = dtDemodL1Data.m_L1Pre.m_NetworkId;
                _demodData.SysId = dtDemodL1Data.m_L1Pre.m_T2SystemId;
                // GuardStr, ModStr and PaprStr are indexed directly by the L1-pre codes, so each
                // code must lie within its table. PilotPattern shows the code with a PP prefix,
                // for example 3 as PP3.
                _demodData.GuardInterval = _demodData.GuardStr[dtDemodL1Data.m_L1Pre.m_GuardInterval];
                _demodData.PilotPattern = "PP" + dtDemodL1Data.m_L1Pre.m_PilotPattern.ToString();
                _demodData.L1Modulation = _demodData.ModStr[dtDemodL1Data.m_L1Pre.m_L1Modulation];
                _demodData.PAPR = _demodData.PaprStr[dtDemodL1Data.m_L1Pre.m_Papr];
                _demodData.NumT2Frames = dtDemodL1Data.m_L1Pre.m_NumT2Frames;
                _demodData.NumDataSymbols = dtDemodL1Data.m_L1Pre.m_NumDataSyms;
                _demodData.T2VersionRaw = dtDemodL1Data.m_L1Pre.m_T2Version;
                // The Force T2-Lite option is shown only for a T2 version above 1, and shown again
                // whenever L1 is lost at the end of this method.
                _demodData.IsForceT2LiteVisible = dtDemodL1Data.m_L1Pre.m_T2Version > 1;
                _demodData.T2Lite = dtDemodL1Data.m_L1Pre.m_T2BaseLite == (int)DtDvbT2DemodL1Pre.T2_LITE ? "Yes" : "No";
                _demodData.L1PostScrambling = dtDemodL1Data.m_L1Pre.m_L1PostScrambling == DtDvbT2DemodL1Pre.L1_POST_SCRAMBLED ? "Yes" : "No";
            }

            // The PLP id list is rebuilt on every poll. When L1-post is not valid it stays empty,
            // so ReInitDemodulator does nothing until the next valid L1-post.
            _demodData.PlpIdList.Clear();

            if (l1Ok && dtDemodL1Data.m_L1Post.m_Valid)
            {
                _demodData.NumSubslices = dtDemodL1Data.m_L1Post.m_NumSubslices;

                // Each PlpIdInfo stores its position i in L1-post, which ReInitDemodulator later
                // passes on as the PLP index.
                for (int i = 0; i < dtDemodL1Data.m_L1Post.m_NumPlps; i++)
                {
                    _demodData.PlpIdList.Add(new PlpIdInfo(
                        dtDemodL1Data.m_L1Post.m_Plps[i].m_Id, dtDemodL1Data.m_L1Post.m_Plps[i].m_GroupId,
                        dtDemodL1Data.m_L1Post.m_Plps[i].m_Type, i));
                }

                _demodData.NumberOfPLPs = dtDemodL1Data.m_L1Post.m_NumPlps;
                for (int i = 0; i < dtDemodL1Data.m_L1Post.m_NumPlps; i++)
                {
                    // If no PLP has been offered for selection yet, the first PLP in L1-post
                    // becomes the current PLP.
                    if (_plpList.PlpSelectionList.Count == 0)
                    {
                        _demodData.CurrentPlpId = dtDemodL1Data.m_L1Post.m_Plps[0].m_Id;
                    }
                    _plpList.AddPlpSelectionId(dtDemodL1Data.m_L1Post.m_Plps[i].m_Id);
                }

                // If the current PLP id is not in L1-post, the defaults of a fresh
                // DtDvbT2DemodL1PostPlp are shown for it.
                DtDvbT2DemodL1PostPlp dtDemodL1PostPlp = new DtDvbT2DemodL1PostPlp();
                // The whole list is scanned and the last entry whose id equals CurrentPlpId is
                // used.
                for (int plpIdx = 0; plpIdx < dtDemodL1Data.m_L1Post.m_NumPlps; plpIdx++)
                {
                    if (dtDemodL1Data.m_L1Post.m_Plps[plpIdx].m_Id == _demodData.CurrentPlpId)
                    {
                        dtDemodL1PostPlp = dtDemodL1Data.m_L1Post.m_Plps[plpIdx];
                    }
                }

                plpInfo.Type = dtDemodL1PostPlp.m_Type;
                // CodStr and ModStr are indexed directly by the L1-post codes of the chosen PLP.
                plpInfo.CodRate = plpInfo.CodStr[dtDemodL1PostPlp.m_CodeRate];
                plpInfo.Modulation = plpInfo.ModStr[dtDemodL1PostPlp.m_Modulation];
                // If the two flags match none of the four combinations, InBandFlag keeps the value
                // of the new PlpInfoViewModel.
                if (dtDemodL1PostPlp.m_InBandAFlag == DTAPI.INBAND_FLAG_NONE && dtDemodL1PostPlp.m_InBandBFlag == DTAPI.INBAND_FLAG_NONE)
                {
                    plpInfo.InBandFlag = "No";
                }
                else if (dtDemodL1PostPlp.m_InBandAFlag == DTAPI.INBAND_FLAG_EXIST && dtDemodL1PostPlp.m_InBandBFlag == DTAPI.INBAND_FLAG_NONE)
                {
                    plpInfo.InBandFlag = "A";
                }
                else if (dtDemodL1PostPlp.m_InBandAFlag == DTAPI.INBAND_FLAG_NONE && dtDemodL1PostPlp.m_InBandBFlag == DTAPI.INBAND_FLAG_EXIST)
                {
                    plpInfo.InBandFlag = "B";
                }
                else if (dtDemodL1PostPlp.m_InBandAFlag == DTAPI.INBAND_FLAG_EXIST && dtDemodL1PostPlp.m_InBandBFlag == DTAPI.INBAND_FLAG_EXIST)
                {
                    plpInfo.InBandFlag = "A and B";
                }
                // Any FEC type other than FECTYPE_64k is shown as 16K.
                plpInfo.FecType = dtDemodL1PostPlp.m_FecType == DtDvbT2DemodL1PostPlp.FECTYPE_64k ? "64K" : "16K";
                plpInfo.FrameInterval = dtDemodL1PostPlp.m_FrameInterval;
                plpInfo.Rotation = dtDemodL1PostPlp.m_Rotation == 1 ? "Yes" : "No";

                // Either payload type combined with the MA-layer Npd flag is reported as
                // "GSE-Lite". The check differs only in whether Hem is set or clear.
                if (dtDemodL1PostPlp.m_PayloadType == DtDvbT2DemodL1PostPlp.GSE_PAYLOAD &&
                    statMaOk && dtDemodMaLayerData.m_Hem && dtDemodMaLayerData.m_Npd)
                {
                    plpInfo.PayloadType = "GSE-Lite";
                }
                else if (dtDemodL1PostPlp.m_PayloadType == DtDvbT2DemodL1PostPlp.GCS_PAYLOAD &&
                         statMaOk && !dtDemodMaLayerData.m_Hem && dtDemodMaLayerData.m_Npd)
                {
                    plpInfo.PayloadType = "GSE-Lite";
                }
                else
                {
                    switch (dtDemodL1PostPlp.m_PayloadType)
                    {
                        case DtDvbT2DemodL1PostPlp.GFPS_PAYLOAD:
                            plpInfo.PayloadType = "GFPS";
                            break;
                        case DtDvbT2DemodL1PostPlp.GCS_PAYLOAD:
                            plpInfo.PayloadType = "GCS";
                            break;
                        case DtDvbT2DemodL1PostPlp.GSE_PAYLOAD:
                            plpInfo.PayloadType = "GSE";
                            break;
                        case DtDvbT2DemodL1PostPlp.TS_PAYLOAD:
                            plpInfo.PayloadType = "TS";
                            break;
                        default:
                            plpInfo.PayloadType = dtDemodL1PostPlp.m_PayloadType.ToString();
                            break;
                    }
                }

                plpInfo.TILen = dtDemodL1PostPlp.m_TimeIlLength;
                plpInfo.TIType = dtDemodL1PostPlp.m_TimeIlType;
                plpInfo.GroupID = dtDemodL1PostPlp.m_GroupId;

                // NPD and HEM come from the MA layer statistic of the current PLP and show N/A
                // when that read failed.
                if (statMaOk)
                {
                    plpInfo.NPD = dtDemodMaLayerData.m_Npd ? "Yes" : "No";
                    plpInfo.HEM = dtDemodMaLayerData.m_Hem ? "Yes" : "No";
                }
                else
                {
                    plpInfo.NPD = "N/A";
                    plpInfo.HEM = "N/A";
                }

                // Common PLP
                PlpIdInfo selectedPlp = _demodData.PlpIdList.Find(p => p.PlpId == _demodData.CurrentPlpId);
                PlpIdInfo commonPlp = null;
                if (selectedPlp != null)
                {
                    commonPlp = _demodData.PlpIdList.Find(c => c.GroupId == selectedPlp.GroupId && c.Type == DTAPI.PLP_COMMON);
                }
                if (commonPlp != null && selectedPlp.Type != DTAPI.PLP_COMMON)
                {
                    _demodData.IsMergeOptionVisible = true;
                }
                else
                {
                    _demodData.IsMergeOptionVisible = false;
                }
                // The decoder is re-opened once for each new common PLP id while merging is on.
                // _lastCommonPlpId stops this from repeating on every poll.
                if (commonPlp != null && _demodData.IsMergeCommonPlp && commonPlp.PlpId != _lastCommonPlpId)
                {
                    _lastCommonPlpId = commonPlp.PlpId;
                    ReInitDemodulator(_demodData.CurrentPlpId);
                }
            }

            // idx is taken before the statistics are read. If CurrentPlpId changed during this
            // pass, the collected PLP info is dropped.
            if (idx == _demodData.CurrentPlpId)
            {
                _plpList.AddPlp(plpInfo);
            }

            // Losing L1 clears the plots and the PLP lists and forgets the common PLP. On the next
            // lock, the first PLP is chosen again and the merge check runs again.
            if (!l1Ok)
            {
                _demodData.IsForceT2LiteVisible = true;
                _clearGraphData = true;
                _syncEventsGraph.NewItemEvent.Set();
                if (_plpList.Count != 0)
                {
                    _plpList.ClearAll();
                }
                _plpList.ClearPlpSelectionIds();
                _lastCommonPlpId = -1;
            }
        }

        /// <summary>
        /// Sets the Mer-Transfer Point array in a thread-safe way
        /// </summary>
        /// <param name="points">Point array</param>
        /// <param name="numValues">Number of values</param>
        /// <param name="channel">Diversity Channel</param>
        private void WriteMerTransferPoints(DtComplexFloat[] points, int numValues, int channel)
        {
            // The shared array is resized to numValues and only that many entries are copied, so
            // its length always equals the count GuiThread loops over.
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _merTransferPoints[channel]._points, numValues);
                Array.Copy(points, _merTransferPoints[channel]._points, numValues);
                _merTransferPoints[channel]._pointsUpdate = true;
            }
            // GuiThread is woken after the lock is released, so it can take _graphUpdateMutex as
            // soon as it runs.
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Sets the Impact-Response Point array in a thread-safe way
        /// </summary>
        /// <param name="points">Point array</param>
        /// <param name="numValues">Number of values</param>
        /// <param name="channel">Diversity Channel</param>
        private void WriteIrPoints(DtComplexFloat[] points, int numValues, int channel)
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _irPoints[channel]._points, numValues);
                Array.Copy(points, _irPoints[channel]._points, numValues);
                _irPoints[channel]._pointsUpdate = true;
            }
            // As for the MER data, the wake-up follows the release of the lock.
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Sets the QAM Point array in a thread-safe way
        /// </summary>
        /// <param name="points">Point array</param>
        /// <param name="numValues">Number of values</param>
        private void WriteQamPoints(DtComplexFloat[] points, int numValues)
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _qamPoints._points, numValues);
                Array.Copy(points, _qamPoints._points, numValues);
                _qamPoints._pointsUpdate = true;
            }
            _syncEventsGraph.NewItemEvent.Set();
        }
        #endregion Private Methods

        #region Thread functions

        /// <summary>
        /// Plots points in the screeen
        /// </summary>
        private void GuiThread()
        {
            // Converted point lists live for the whole thread, so a chart whose data did not
            // change keeps its last list between passes.
            var merTransferList = new List<Point>[2];
            merTransferList[0] = new List<Point>();
            merTransferList[1] = new List<Point>();
            var irList = new List<Point>[2];
            irList[0] = new List<Point>();
            irList[1] = new List<Point>();
            var qamList = new List<Point>();

            bool[] newMerTransferpoints = new bool[2];
            bool[] newIrpoints = new bool[2];
            bool newQampoints = false;

            var flushPeriod = new TimeSpan(0, 0, 0, 0, 500);

            // Flush times start at tick 0, so the first update of each chart is drawn at once.
            DateTime lastMerTransferFlush = new DateTime(0);
            DateTime lastIRFlush = new DateTime(0);
            DateTime lastQamFlush = new DateTime(0);

            // Any signal but the exit event, here the new-item event, triggers a redraw pass.
            while (WaitHandle.WaitAny(_syncEventsGraph.EventArray) != SyncEvents.EXIT_THREAD)
            {
                var now = DateTime.Now;

                lock (_graphUpdateMutex)
                {
                    for (var channel = 0; channel < 2; channel++)
                    {
                        // The update flag is read and cleared while the lock is held, so a
                        // callback cannot set it between the read and the clear and no update is
                        // lost.
                        newMerTransferpoints[channel] = _merTransferPoints[channel]._pointsUpdate;
                        if (newMerTransferpoints[channel])
                        {
                            _merTransferPoints[channel]._pointsUpdate = false;

                            merTransferList[channel].Clear();
                            var maxMerTransfer = 0d;
                            // In transfer function mode the peak of m_Im is searched first.
                            // Because the search starts at 0, a curve that is negative everywhere
                            // is not shifted. Example: a peak of 12.5 plots a point of 10.0 at
                            // -2.5.
                            if (_demodData.IsMerGraphSelected == false)
                            {
                                for (var point = 0; point < _merTransferPoints[channel]._points.Length; point++)
                                {
                                    maxMerTransfer = Math.Max(_merTransferPoints[channel]._points[point].m_Im, maxMerTransfer);
                                }
                            }
                            for (var point = 0; point < _merTransferPoints[channel]._points.Length; point++)
                            {
                                var p = new Point();
                                if (_demodData.IsMerGraphSelected)
                                {
                                    p.X = point;
                                }
                                else
                                {
                                    p.X = _merTransferPoints[channel]._points[point].m_Re;
                                }
                                // Curves are shifted so that their largest value sits at 0 and
                                // each trace is shown relative to its peak. In MER mode no peak is
                                // searched and no shift happens, and X is the point index.
                                p.Y = _merTransferPoints[channel]._points[point].m_Im - maxMerTransfer;
                                merTransferList[channel].Add(p);
                            }
                        }
                    }
                }

                lock (_graphUpdateMutex)
                {
                    for (var channel = 0; channel < 2; channel++)
                    {
                        newIrpoints[channel] = _irPoints[channel]._pointsUpdate;
                        if (newIrpoints[channel])
                        {
                            _irPoints[channel]._pointsUpdate = false;

                            irList[channel].Clear();

                            // The peak is searched over all points, including those later skipped
                            // by the X window. Example: with a peak of 40, a point of 34 is drawn
                            // at -6.
                            var maxValue = 0d;

                            for (var point = 0; point < _irPoints[channel]._points.Length; point++)
                            {
                                maxValue = Math.Max(_irPoints[channel]._points[point].m_Im, maxValue);
                            }
                            for (var point = 0; point < _irPoints[channel]._points.Length; point++)
                            {
                                // Only impulse response points with an X value between -10 and 10
                                // exclusive are plotted.
                                if ((_irPoints[channel]._points[point].m_Re < 10) && (_irPoints[channel]._points[point].m_Re > -10))
                                {
                                    var p = new Point();
                                    p.X = _irPoints[channel]._points[point].m_Re;
                                    p.Y = _irPoints[channel]._points[point].m_Im - maxValue;
                                    irList[channel].Add(p);
                                }
                            }
                        }
                    }
                }

                lock (_graphUpdateMutex)
                {
                    // A clear request alone counts as new data, so the emptied constellation is
                    // drawn even when no new points arrived.
                    newQampoints = _qamPoints._pointsUpdate || _clearGraphData;

                    if (newQampoints)
                    {
                        _qamPoints._pointsUpdate = false;
                        if (_clearGraphData)
                        {
                            _clearGraphData = false;
                            qamList.Clear();
                            // Resetting lastQamFlush lets the emptied chart pass the 500 ms check
                            // in this same pass.
                            lastQamFlush = new DateTime(0);
                        }

                        for (var point = 0; point < _qamPoints._points.Length; point++)
                        {
                            // Constellation points outside ±1.5 on either axis are dropped. Points
                            // build up across updates, up to about 4000, with the oldest removed
                            // first, until a clear request empties the list.
                            if ((_qamPoints._points[point].m_Re < 1.5) && (_qamPoints._points[point].m_Re > -1.5) && (_qamPoints._points[point].m_Im < 1.5) && (_qamPoints._points[point].m_Im > -1.5))
                            {
                                var p = new Point();
                                p.X = _qamPoints._points[point].m_Re;
                                p.Y = _qamPoints._points[point].m_Im;
                                if (qamList.Count > 4000)
                                {
                                    qamList.RemoveAt(0);
                                }
                                qamList.Add(p);
                            }
                        }
                    }
                }

                if (newMerTransferpoints[0] || newMerTransferpoints[1])
                {
                    // Charts are redrawn at most every 500 ms. Data that arrives in between still
                    // updates the lists, but it is drawn only when a later update passes the time
                    // check.
                    if ((now - lastMerTransferFlush) > flushPeriod)
                    {
                        _window._merTransferChart.DataUpdate(merTransferList[0], merTransferList[1]);
                        lastMerTransferFlush = now;
                    }
                }

                // Same 500 ms limit as the MER/transfer chart, tracked with its own timestamp.
                if (newIrpoints[0] || newIrpoints[1])
                {
                    if ((now - lastIRFlush) > flushPeriod)
                    {
                        _window._irChart.DataUpdate(irList[0], irList[1]);
                        lastIRFlush = now;
                    }
                }

                if (newQampoints && ((now - lastQamFlush) > flushPeriod))
                {
                    // The constellation chart has one trace, so null is passed for the second.
                    _window._qamChart.DataUpdate(qamList, null);
                    lastQamFlush = now;
                }
            }
        }

        /// <summary>
        /// Sends packets to UDP port
        /// </summary>
        private void UdpThread()
        {
            // Staging buffer of 1 MiB between the FIFO and the NIC output; its size caps each
            // single write.
            byte[] localData = new byte[1048576];
            int chunk;
            int udpFifoLoad;
            int localFifoFree;
            int localFifoLoad;
            // The 10 ms timeout lets the loop poll the FIFO even when no event is signalled.
            while (WaitHandle.WaitAny(_syncEventsUdp.EventArray, 10) != SyncEvents.EXIT_THREAD)
            {
                // While UDP is off, data already in the FIFO stays there and is sent once output
                // is on again.
                if (_isUdpEnabled)
                {
                    // Write locally buffered data into the local nic output FIFO
                    // Determine locally buffered data level
                    localFifoLoad = _nicOutpHandler.GetFifoLoad();
                    // Determine local fifo free size
                    localFifoFree = _nicOutpHandler.GetFifoSize() - localFifoLoad;
                    // Reserve 1M bytes space for data from dtapilocalnic.
                    localFifoFree = localFifoFree - 1048576;

                    // Write data to local nic
                    if (_udpFifo.Free() < 1000)
                    {
                        // The overflow message is only printed; packets that do not fit are
                        // dropped in NewPacketCallback.
                        Console.WriteLine("UDP-Fifo Overflow");
                    }

                    // How much data is in the circ buffer for udp
                    udpFifoLoad = _udpFifo.LoadFlat();
                    // Example: with 3 MiB free after the reserve and 2.5 MiB loaded, the loop
                    // writes 1 MiB, 1 MiB and then 0.5 MiB. If the reserve makes localFifoFree
                    // negative, chunk is negative and nothing is written in this pass.
                    chunk = Math.Min(localFifoFree, udpFifoLoad);
                    // Writing stops when fewer than 4 bytes can move. Each write is capped at the
                    // 1 MiB local buffer.
                    while (chunk >= 4) // Optimize performance; write large chunks
                    {
                        chunk = Math.Min(chunk, localData.Length);
                        _udpFifo.Read(localData, 0, chunk);
                        _nicOutpHandler.WriteUdpLocalNic(localData, chunk);
                        localFifoFree -= chunk;
                        udpFifoLoad = _udpFifo.LoadFlat();
                        chunk = Math.Min(localFifoFree, udpFifoLoad);
                    }
                }
            }
            Console.WriteLine("UDP Thread stopped");
        }

        /// <summary>
        /// Collects statisticdata in a loop
        /// </summary>
        private void Capture()
        {
            // Every baseline, history and PLP selection is reset when capture starts, so each Open
            // begins from zero counts and picks the first PLP again.
            _lastCommonPlpId = -1;
            _plpList.ClearAll();
            _plpList.ClearPlpSelectionIds();
            _resetRelockCnt = 0;
            _prevRelockCnt = 0;
            _resetL1PreErrorCnt = 0;
            _prevL1PreErrorCnt = 0;
            _resetL1PostErrorCnt = 0;
            _prevL1PostErrorCnt = 0;
            _ldpcStatsHistory.Clear();
            _ldpcHisAvg.Clear();
            _ldpcHisMin.Clear();
            _ldpcHisMax.Clear();
            _blocksHisAvg.Clear();
            _blocksHisMin.Clear();
            _blocksHisMax.Clear();

            while (WaitHandle.WaitAny(_syncEventsCapture.EventArray, 10) != SyncEvents.EXIT_THREAD)
            {
                // Statistics are read about once per second. The 10 ms wait only keeps the loop
                // responsive to the exit event.
                if (DateTime.Now > _lastTime.AddSeconds(1))
                {
                    CollectStatisticData();
                }
            }
        }

        #endregion Thread functions

        #region Callbacks

        // Callback functions
        private void OutputRateChangedCallback(ref DtStreamSelPars streamSel, int bitrate)
        {
            // The UDP rate follows the new TS rate plus 1 %, except in T2-MI mode where the
            // configured T2-MI rate is used. Example: 24000000 bps sets 24240000.
            Console.WriteLine("bitrate {0}", bitrate);

            // TSRateBps=0 is reported if mer tranfer curve data stream is selected
            if (bitrate > 0 && !_demodData.IsT2miEnabled)
            {
                // lock udp rate to TS rate
                _nicOutpHandler.SetUdpLocalNicBitrate((int)(bitrate * 1.01));
            }
        }

        /// <summary>
        /// Collects packets in a Fifo.
        /// </summary>
        /// <param name="streamSel">Header</param>
        /// <param name="data">Payload</param>
        /// <param name="length">Length of payload</param>
        private void NewPacketCallback(ref DtStreamSelPars streamSel, byte[] data, int length)
        {
            // Only stream id 1 carries transport data; packets from any other id are ignored.
            if (streamSel.m_Id != PLP_TS_STREAM_ID)
            {
                return;
            }

            // Nothing is buffered while UDP is off, including while the IsUdpBroadcasting setter
            // starts or stops the NIC output.
            if (!_isUdpEnabled)
            {
                return;
            }

            // Packets that do not fit into the UDP FIFO are dropped whole rather than written in
            // part.
            if (_udpFifo.Free() >= length)
            {
                _udpFifo.Write(data, 0, length);
            }
        }

        /// <summary>
        /// Routes each measurement by stream id to the matching point array; ids without a plot are
        /// ignored. The write helpers lock _graphUpdateMutex because GuiThread reads the same
        /// arrays.
        /// </summary>
        private void NewPlotDataCallback(ref DtStreamSelPars streamSel, DtMeasurement data)
        {
            if (streamSel.m_Id == MER_TF_STREAM1_ID)
            {
                WriteMerTransferPoints(data.m_pMeasurement, data.m_NumValues, 0);
                return;
            }
            if (streamSel.m_Id == MER_TF_STREAM2_ID)
            {
                WriteMerTransferPoints(data.m_pMeasurement, data.m_NumValues, 1);
                return;
            }
            if (streamSel.m_Id == IR_STREAM1_ID)
            {
                WriteIrPoints(data.m_pMeasurement, data.m_NumValues, 0);
                return;
            }
            if (streamSel.m_Id == IR_STREAM2_ID)
            {
                WriteIrPoints(data.m_pMeasurement, data.m_NumValues, 1);
                return;
            }
            if (streamSel.m_Id == CONSTEL_STREAM_ID)
            {
                WriteQamPoints(data.m_pMeasurement, data.m_NumValues);
            }
        }

        #endregion Callbacks

        #region Event Handler

        // Event handler functions
        private void MergeCommonPlpSettingChangedEventHandler(object sender, EventArgs e)
        {
            // Reopens the PLP stream for the current PLP so the new merge setting takes effect;
            // nothing happens while PlpIdList is empty or T2-MI is on.
            ReInitDemodulator(_demodData.CurrentPlpId);
        }

        /// <summary>
        /// Applies a changed antenna power setting at once under _demodMutex; Open applies the
        /// saved setting at start.
        /// </summary>
        private void AntennaPowerSettingChangedEventHandler(object sender, EventArgs e)
        {
            lock (_demodMutex)
            {
                DtAdvDemod licObj = (DtAdvDemod)_dvbDec.GetT2LicensedObj();
                if (licObj == null)
                {
                    return;
                }
                if (_demodData.AntennaPower == true)
                {
                    licObj.SetAntPower(1);
                }
                else
                {
                    licObj.SetAntPower(0);
                }
            }
        }

        private void T2MiSettingChangedHandler(object sender, EventArgs e)
        {
            // Turning T2-MI on replaces the PLP stream on id 1 with T2-MI output. Turning it off
            // reopens the PLP stream through ReInitDemodulator, which needs a non-empty PlpIdList.
            if (_demodData.IsT2miEnabled == true)
            {
                DemodClosePlpT2miStream();
                DemodOpenT2MiStream(_demodData.T2miPid, _demodData.T2miRate);
            }
            else
            {
                ReInitDemodulator(_demodData.CurrentPlpId);
            }
        }

        private void MerTransferGraphSettingChangedHandler(object sender, EventArgs e)
        {
            // Old curves are emptied and flagged before the new stream opens, so GuiThread draws
            // an empty chart instead of data from the other mode.
            DemodCloseMerTransferPlot();
            lock (_graphUpdateMutex)
            {
                Array.Resize<DtComplexFloat>(ref _merTransferPoints[0]._points, 0);
                Array.Resize<DtComplexFloat>(ref _merTransferPoints[1]._points, 0);
                _merTransferPoints[0]._pointsUpdate = true;
                _merTransferPoints[1]._pointsUpdate = true;
            }
            _syncEventsGraph.NewItemEvent.Set();
            // MER mode opens only id 3; transfer function mode opens ids 3 and 4.
            if (_demodData.IsMerGraphSelected == true)
            {
                DemodOpenMerPlot();
            }
            else
            {
                DemodOpenTransferPlots();
            }
        }

        private void ForceT2LiteSettingChangedEventHandler(object sender, EventArgs e)
        {
            // Graph and PLP state is cleared first, so the restart below begins without lists from
            // the previous profile.
            _clearGraphData = true;
            if (_syncEventsGraph != null)
            {
                _syncEventsGraph.NewItemEvent.Set();
            }
            _plpList.ClearAll();
            _plpList.ClearPlpSelectionIds();
            _lastCommonPlpId = -1;
            // Changing the profile restarts the receiver from scratch and then reselects the
            // current PLP.
            DemodUninit();
            DemodInit(0, _freq, _bandwidth, _demodData.IsForceT2Lite);
            // ChangePlpForDecoding then clears histories, trend data and plot points and reselects
            // CurrentPlpId once a PLP list is known.
            ChangePlpForDecoding(_demodData.CurrentPlpId);
        }

        private void PlpMuteSettingChangedEventHandler(object sender, EventArgs e)
        {
            lock (_demodMutex)
            {
            }
        }

        #endregion Event Handler
    }
}
