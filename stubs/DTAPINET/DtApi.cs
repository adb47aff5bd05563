// STAND-IN for the receiver card's device API (namespaces DTAPINET and Dtapi), which no package
// registry serves. It is one plain device, not a driver: its calls succeed, setters keep what they
// are given and getters return it, attaching makes IsAttached true and detaching false, the hardware
// scan reports that one device as a DVB-T2 receiver with advanced reception, and no measurement,
// packet or statistic ever arrives from it; what is written to an output goes nowhere. It holds only
// the members that the project's lines call.
using System;
using System.Collections.Generic;
using System.Net;

namespace Dtapi
{
    // The native objects that DTAPINETINT points into; nothing stands behind them here.
    public struct DtDeviceInt { }
    public struct DtInpChannelInt { }
    public struct DtOutpChannelInt { }

    public static unsafe class DtapiInt
    {
        public static uint DtDeviceIntEepromExclAccess(DtDeviceInt* Device, bool Excl) => (uint)DTAPINET.DTAPI_RESULT.DTAPI_OK;

        public static uint DtDeviceIntVpdFormat(DtDeviceInt* Device, int FormatAs, bool Flag, int Last) => (uint)DTAPINET.DTAPI_RESULT.DTAPI_OK;
    }
}

namespace DTAPINET
{
    public enum DTAPI_RESULT
    {
        DTAPI_OK,
        DTAPI_E_INVALID_ARG,
        DTAPI_E_NO_DATA
    }

    public static class DTAPI
    {
        public const int CAP_RX_DVBT2 = 1;
        public const int CAP_RX_ADV = 2;
        public const int RXCTL_STOP = 0;
        public const int RXCTL_RUN = 1;
        public const int CONSTEL_PLP = 0;
        public const int CONSTEL_DATA = 1;
        public const int ATTACH_ACTIVE = 1;
        public const int PLP_COMMON = 0;
        public const int INBAND_FLAG_NONE = 0;
        public const int INBAND_FLAG_EXIST = 1;
    }

    public struct DtDeviceDesc
    {
        public long m_Serial;
        public int m_TypeNumber;
        public int m_SubType;
    }

    public struct DtHwFuncDesc
    {
        public DtDeviceDesc m_DvcDesc;
        public int m_Flags;
        public int m_Port;
    }

    public struct DtIpPars
    {
        public byte[] m_Ip;
        public ushort m_Port;
        public int m_TimeToLive;
        public int m_Protocol;
        public int m_DiffServ;
        public int m_NumTpPerIp;
        public int m_FecMode;
    }

    public class DtGlobal
    {
        // The one device of this stand-in: port 1 of a DVB-T2 receiver with advanced reception.
        static readonly DtHwFuncDesc Receiver = new DtHwFuncDesc
        {
            m_DvcDesc = new DtDeviceDesc { m_Serial = 1 },
            m_Flags = DTAPI.CAP_RX_DVBT2 | DTAPI.CAP_RX_ADV,
            m_Port = 1
        };

        public static DTAPI_RESULT DtapiHwFuncScan(int NumEntries, ref int NumEntriesResult, DtHwFuncDesc[] rHwFuncs,
            bool Flag = false, bool InclIpDvcs = false, int Last = 0)
        {
            // With NumEntries 0 the count comes back 0 and rHwFuncs is not touched; otherwise the
            // same device is reported whatever hardware is present, where the real scan lists the
            // devices it finds.
            NumEntriesResult = Math.Min(1, NumEntries);
            if (NumEntriesResult == 1)
            {
                rHwFuncs[0] = Receiver;
            }
            return DTAPI_RESULT.DTAPI_OK;
        }

        public static DTAPI_RESULT DtapiDtHwFuncDesc2String(DtHwFuncDesc HwFunc, int StrType, ref string Str, int MaxLen)
        {
            // StrType is ignored here, so the text is always built from the serial and the port.
            Str = string.Format("DVB-T2 receiver {0}, port {1}", HwFunc.m_DvcDesc.m_Serial, HwFunc.m_Port);
            Str = Str.Substring(0, Math.Min(Str.Length, MaxLen));
            return DTAPI_RESULT.DTAPI_OK;
        }

        // No driver and no library stand behind the stand-in, so both versions read 0.0.0.0.
        public static DTAPI_RESULT DtapiGetDeviceDriverVersion(int DeviceCategory, ref int Major, ref int Minor, ref int BugFix, ref int Build)
        {
            return DtapiGetVersion(ref Major, ref Minor, ref BugFix, ref Build);
        }

        public static DTAPI_RESULT DtapiGetVersion(ref int Major, ref int Minor, ref int BugFix, ref int Build)
        {
            Major = Minor = BugFix = Build = 0;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public static DTAPI_RESULT DtapiInitDtIpParsFromIpString(ref DtIpPars IpPars, string DstIp, string SrcIp)
        {
            IPAddress address;
            if (!IPAddress.TryParse(DstIp, out address))
            {
                return DTAPI_RESULT.DTAPI_E_INVALID_ARG;
            }
            IpPars.m_Ip = address.GetAddressBytes();
            return DTAPI_RESULT.DTAPI_OK;
        }
    }

    public class DtDevice : IDisposable
    {
        public DtDeviceDesc m_DvcDesc;
        readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();

        public DtDevice() { }

        // The native object is not kept: nothing stands behind it.
        public unsafe DtDevice(void* Native) { }

        public DTAPI_RESULT AttachToSerial(long SerialNumber, bool Flag = false)
        {
            // Any serial number is accepted here, where the real call fails when no device with
            // that serial is present.
            m_DvcDesc.m_Serial = SerialNumber;
            return DTAPI_RESULT.DTAPI_OK;
        }

        /// <summary>
        /// The bus and slot numbers are ignored and nothing is recorded.
        /// </summary>
        public DTAPI_RESULT AttachToSlot(int PciBusNumber, int SlotNumber, bool Flag) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT AttachToType(int TypeNumber, int DeviceNo, bool Flag)
        {
            m_DvcDesc.m_TypeNumber = TypeNumber;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT Detach() => DTAPI_RESULT.DTAPI_OK;

        public int TypeNumber() => m_DvcDesc.m_TypeNumber;

        /// <summary>
        /// Fixed at 0 here; the real call reads the version from the device.
        /// </summary>
        public int FirmwareVersion() => 0;

        /// <summary>
        /// Both EEPROM calls succeed without erasing or programming anything.
        /// </summary>
        public DTAPI_RESULT EepromEraseJtag(int ResId, bool Flag) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT EepromProgramJtag(int ResId, bool Flag) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT RegRead(uint Offset, ref uint Data, int Last)
        {
            // Registers are a plain dictionary here, so an offset never written reads 0 and reads
            // have no side effects, unlike real hardware registers.
            _registers.TryGetValue(Offset, out Data);
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegReadMasked(uint Offset, ref uint Data, uint Mask, int Shift, int Last)
        {
            RegRead(Offset, ref Data, Last);
            Data = (Data & Mask) >> Shift;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegWrite(uint Offset, int Data, int Last)
        {
            _registers[Offset] = (uint)Data;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegWriteMasked(uint Offset, uint Data, uint Mask, int Shift, int Last)
        {
            uint old = 0;
            RegRead(Offset, ref old, Last);
            return RegWrite(Offset, (int)((old & ~Mask) | ((Data << Shift) & Mask)), Last);
        }

        public void DtapiDestroy() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool Flag) { }
    }

    /// <summary>
    /// What the input, output and demodulator channels share: attaching to a port of a device.
    /// </summary>
    public class DtChannel : IDisposable
    {
        bool _attached;

        public DTAPI_RESULT AttachToPort(DtDevice Device, int Port)
        {
            // The device and port are ignored and attaching always succeeds, where the real call
            // fails for a port that is missing or already in use.
            _attached = true;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT Detach(int DetachMode)
        {
            _attached = false;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public bool IsAttached() => _attached;

        public void DtapiDestroy() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool Flag) { }
    }

    public class DtInpChannel : DtChannel { }

    public class DtOutpChannel : DtChannel
    {
        // The largest transmit FIFO that SetFifoSizeMax selects.
        const int MaxFifoSize = 8 * 1024 * 1024;
        int _fifoSize;
        int _tsRateBps;

        /// <summary>
        /// These transmit settings are accepted and dropped; no later call reflects them.
        /// </summary>
        public DTAPI_RESULT SetTxControl(int TxControl) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetTxMode(int TxMode, int StuffMode) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetIpPars(DtIpPars IpPars) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetFifoSizeMax()
        {
            _fifoSize = MaxFifoSize;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetFifoSize(ref int FifoSize)
        {
            FifoSize = _fifoSize;
            return DTAPI_RESULT.DTAPI_OK;
        }

        // Nothing queues: what is written leaves at once, to nowhere.
        public DTAPI_RESULT ClearFifo() => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT GetFifoLoad(ref int FifoLoad)
        {
            FifoLoad = 0;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT Write(byte[] Buffer, int NumBytes) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT GetFlags(ref int Flags, ref int Latched)
        {
            // No status or error flag is ever raised here.
            Flags = Latched = 0;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT SetTsRateBps(int TsRate)
        {
            _tsRateBps = TsRate;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetTsRateBps(ref int TsRate)
        {
            TsRate = _tsRateBps;
            return DTAPI_RESULT.DTAPI_OK;
        }
    }

    public class DtAdvDemod : DtChannel
    {
        public const int PARID_LDPCAVGITERMAX = 1;
        public const int PARID_LDPCITERMAX = 2;

        public const int STATID_RFLEVEL = 1;
        public const int STATID_SNR_DVBT2 = 2;
        public const int STATID_MER_DVBT2 = 3;
        public const int STATID_L1DATA_DVBT2 = 4;
        public const int STATID_LDPC = 5;
        public const int STATID_DVBT2_MALAYER = 6;
        public const int STATID_DEMOD_RESET_CNT = 7;
        public const int STATID_PLPBLOCKS = 8;
        public const int STATID_L1POST_ERRCNT = 9;
        public const int STATID_L1PRE_ERRCNT = 10;
        public const int STATID_OVERFLOW = 11;
        public const int STATID_LOCK = 12;
        public const int STATID_BER = 13;

        public delegate void DtWriteStreamFunc(ref DtStreamSelPars StreamSel, byte[] Data, int Length);
        public delegate void DtOutputRateChangedFunc(ref DtStreamSelPars StreamSel, int Bitrate);
        public delegate void DtWriteMeasFunc(ref DtStreamSelPars StreamSel, DtMeasurement Data);

        public DTAPI_RESULT SetRxControl(int RxControl) => DTAPI_RESULT.DTAPI_OK;

        /// <summary>
        /// Demodulator, tuner, antenna power and parameter settings are all accepted and dropped,
        /// so nothing is tuned.
        /// </summary>
        public DTAPI_RESULT SetDemodControl(DtDemodPars DemodPars) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetTunerFrequency(long FreqHz) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetAntPower(int AntPower) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT SetPars(int Count, DtPar[] Pars) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT ClearFlags(int Latched) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT OpenStream(DtStreamSelPars StreamSel) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT CloseStream(int Id) => DTAPI_RESULT.DTAPI_OK;

        // No packet and no measurement ever arrives, so a registered callback is never called.
        public DTAPI_RESULT RegisterCallback(DtWriteStreamFunc Callback) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT RegisterCallback(DtOutputRateChangedFunc Callback) => DTAPI_RESULT.DTAPI_OK;

        public DTAPI_RESULT RegisterCallback(DtWriteMeasFunc Callback) => DTAPI_RESULT.DTAPI_OK;

        // No stream carries data, so its rate is 0.
        public DTAPI_RESULT GetTsRateBps(int StreamId, ref int TsRate)
        {
            TsRate = 0;
            return DTAPI_RESULT.DTAPI_OK;
        }

        // The call succeeds, but no statistic arrives: each one stays without a value.
        public DTAPI_RESULT GetStatistics(int Count, DtStatistic[] Stats) => DTAPI_RESULT.DTAPI_OK;
    }

    public class DtPar
    {
        int _id;
        int _value;

        public void SetId(int Id) { _id = Id; }

        public void SetValue(int Value) { _value = Value; }
    }

    public class DtStatistic
    {
        int _id;
        public int[] m_IdXtra = new int[4];

        public void SetId(int Id) { _id = Id; }

        // A statistic that no device has filled holds no value.
        public DTAPI_RESULT GetValue<T>(ref T Value) where T : struct => DTAPI_RESULT.DTAPI_E_NO_DATA;

        /// <summary>
        /// The L1 data object passed in is left as it was.
        /// </summary>
        public DTAPI_RESULT GetValue(DtDvbT2DemodL1Data Value) => DTAPI_RESULT.DTAPI_E_NO_DATA;
    }

    public struct DtComplexFloat
    {
        public float m_Re;
        public float m_Im;
    }

    public class DtMeasurement
    {
        public DtComplexFloat[] m_pMeasurement;
        public int m_NumValues;
    }

    public class DtDemodPars
    {
        public const int DEMODMOD_DVBT2 = 1;
        int _modType;
        readonly DtDemodParsDvbT2 _dvbT2 = new DtDemodParsDvbT2();

        public void SetModType(int ModType) { _modType = ModType; }

        // The DVB-T2 part exists only while DVB-T2 is the modulation type.
        public DtDemodParsDvbT2 DvbT2() => _modType == DEMODMOD_DVBT2 ? _dvbT2 : null;
    }

    public class DtDemodParsDvbT2
    {
        public const int BW_1MHz = 1;
        public const int BW_5MHz = 5;
        public const int BW_6MHz = 6;
        public const int BW_7MHz = 7;
        public const int BW_8MHz = 8;
        public const int BW_10MHz = 10;
        public const int T2_PROFILE_BASE = 0;
        public const int T2_PROFILE_LITE = 1;
        public int m_Bandwidth;
        public int m_T2Profile;
    }

    public enum DtStreamType
    {
        STREAM_DVBT2,
        STREAM_T2MI0,
        STREAM_MER,
        STREAM_TRANSFUN,
        STREAM_IMPRESP,
        STREAM_CONSTEL
    }

    public struct DtDvbT2StreamSelPars
    {
        public const int NORMAL_PLP = -1;
        public const int MERGE_COMMON_PLP = -2;
        public int m_PlpId;
        public int m_CommonPlpId;
    }

    public struct DtT2MiStreamSelPars
    {
        public int m_T2MiOutPid;
        public int m_T2MiTsRate;
    }

    public struct DtMerPars
    {
        public int m_Period;
    }

    public struct DtTransFuncPars
    {
        public int m_Period;
        public int m_Channel;
    }

    public struct DtImpRespPars
    {
        public int m_Period;
        public int m_Channel;
    }

    public struct DtConstelPars
    {
        public int m_Period;
        public int m_MaxNumPoints;
        public int m_Index;
        public int m_ConstellationType;
    }

    public struct DtStreamSelPars
    {
        public int m_Id;
        public DtStreamType m_StreamType;
        public DtDvbT2StreamSelPars m_DvbT2;
        public DtT2MiStreamSelPars m_T2Mi;
        public DtMerPars m_Mer;
        public DtTransFuncPars m_TransFunc;
        public DtImpRespPars m_ImpResp;
        public DtConstelPars m_Constel;
    }

    public struct DtDemodLdpcStats
    {
        public long m_FecBlocksCount;
        public long m_FecBlocksCount1;
        public long m_FecBlocksItCount;
        public long m_UncorrFecBlocksCount;
        public int m_FecBlocksItMin;
        public int m_FecBlocksItMax;
    }

    public struct DtDemodMaLayerData
    {
        public bool m_Hem;
        public bool m_Npd;
    }

    public struct DtDemodPlpBlocks
    {
        public int m_NumBlocksMin;
        public int m_NumBlocksMax;
    }

    public class DtDvbT2DemodL1Data
    {
        public DtDvbT2DemodL1P1 m_P1;
        public DtDvbT2DemodL1Pre m_L1Pre;
        public DtDvbT2DemodL1Post m_L1Post;
    }

    public struct DtDvbT2DemodL1P1
    {
        public const int FEF_PRESENT = 1;
        public const int T2_PROFILE_BASE = 0;
        public bool m_Valid;
        public int m_FftMode;
        public int m_Miso;
        public int m_Fef;
        public int m_T2Profile;
    }

    public struct DtDvbT2DemodL1Pre
    {
        public const int T2_LITE = 1;
        public const int L1_POST_SCRAMBLED = 1;
        public bool m_Valid;
        public int m_BwtExt;
        public int m_CellId;
        public int m_NetworkId;
        public int m_T2SystemId;
        public int m_GuardInterval;
        public int m_PilotPattern;
        public int m_L1Modulation;
        public int m_Papr;
        public int m_NumT2Frames;
        public int m_NumDataSyms;
        public int m_T2Version;
        public int m_T2BaseLite;
        public int m_L1PostScrambling;
    }

    public struct DtDvbT2DemodL1Post
    {
        public bool m_Valid;
        public int m_NumSubslices;
        public int m_NumPlps;
        public DtDvbT2DemodL1PostPlp[] m_Plps;
    }

    public struct DtDvbT2DemodL1PostPlp
    {
        public const int GFPS_PAYLOAD = 0;
        public const int GCS_PAYLOAD = 1;
        public const int GSE_PAYLOAD = 2;
        public const int TS_PAYLOAD = 3;
        public const int FECTYPE_64k = 1;
        public int m_Id;
        public int m_GroupId;
        public int m_Type;
        public int m_CodeRate;
        public int m_Modulation;
        public int m_InBandAFlag;
        public int m_InBandBFlag;
        public int m_FecType;
        public int m_FrameInterval;
        public int m_Rotation;
        public int m_PayloadType;
        public int m_TimeIlLength;
        public int m_TimeIlType;
    }
}
