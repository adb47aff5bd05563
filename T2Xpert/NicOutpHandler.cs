/*
 * Sends a transport stream as UDP through the local network interface by wrapping a DTAPI device
 * and one of its output channels. Callers attach first. StartUdpLocalNic then idles the channel,
 * sets IP parameters, transmit mode, FIFO and rate, and starts it; it sets _Inited only if every
 * step returned DTAPI_OK. Until then, writes and rate reads are ignored or return defaults. Every
 * public method locks on the _tsOut object, so calls from different threads run one at a time.
 */
using DTAPINET;
using DTAPINETINT;

namespace T2Xpert
{
    class NicOutpHandler
    {
        DtDeviceInt _device;
        DtOutpChannelInt _tsOut;
        /// <summary>
        /// True only after the whole start sequence succeeded; StopUdpLocalNic clears it, and so
        /// does the start of every StartUdpLocalNic call.
        /// </summary>
        bool _Inited;
        /// <summary>
        /// Rate in bits per second applied when transmission starts; defaults to 10000000 and is
        /// updated by SetUdpLocalNicBitrate even while stopped, so a rate chosen before starting is
        /// not lost.
        /// </summary>
        int _bitrate;

        public NicOutpHandler()
        {
            _device = new DtDeviceInt();
            _tsOut = new DtOutpChannelInt();
            _Inited = false;
            _bitrate = 10000000;
        }

        /// <summary>
        /// The device and channel are released only when the garbage collector finalizes this
        /// object, because there is no Dispose method.
        /// </summary>
        ~NicOutpHandler()
        {
            if (_device != null)
            {
                _device.Dispose();
                _device = null;
            }
            if (_tsOut != null)
            {
                _tsOut.Dispose();
                _tsOut = null;
            }
        }

        public void Attach()
        {
            lock (_tsOut)
            {
                // The device is attached before the channel because AttachToPort takes the device;
                // the same port number 1 is passed again to Detach.
                _device.AttachToType(840);
                _tsOut.AttachToPort(_device, 1);
            }
        }

        public void Detach()
        {
            lock (_tsOut)
            {
                // Detaches in the reverse order of Attach: channel first, then device.
                _tsOut.Detach(1);
                _device.Detach();
            }
        }

        public void StopUdpLocalNic()
        {
            lock (_tsOut)
            {
                if (!_Inited)
                    return;
                // Uses the same transmit-control value that StartUdpLocalNic sets before
                // reconfiguring; calling this when not started does nothing.
                _tsOut.SetTxControl(1);
                _Inited = false;
            }
        }

        public void StartUdpLocalNic(string ip, int port)
        {
            lock (_tsOut)
            {
                // Is valid?
                if (!_tsOut.IsAttached())
                    return;
                // Cleared before any step, so a failure at any later return leaves the handler
                // stopped and Write ignores data.
                _Inited = false;

                // Set transmit control -> Idle
                DtIpPars ip_pars = new DtIpPars();
                if (_tsOut.SetTxControl(1) != DTAPI_RESULT.DTAPI_OK)
                {
                    return;
                }

                // Fill ip-pars
                DtGlobal.DtapiInitDtIpParsFromIpString(ref ip_pars, ip, null);
                // The cast keeps only the low 16 bits, so 65536 becomes port 0 and 65537 becomes
                // port 1.
                ip_pars.m_Port = (ushort)port;
                ip_pars.m_TimeToLive = 32;
                ip_pars.m_Protocol = 0;
                ip_pars.m_DiffServ = 0;
                ip_pars.m_NumTpPerIp = 7;
                ip_pars.m_FecMode = 0;

                // Set ip-pars
                if (_tsOut.SetIpPars(ip_pars) != DTAPI_RESULT.DTAPI_OK)
                    return;

                if (_tsOut.SetTxMode(17, 1) != DTAPI_RESULT.DTAPI_OK)
                    return;

                // Set max fifo
                if (_tsOut.SetFifoSizeMax() != DTAPI_RESULT.DTAPI_OK)
                    return;

                // Clear fifo
                if (_tsOut.ClearFifo() != DTAPI_RESULT.DTAPI_OK)
                    return;

                // Set bitrate
                if (_tsOut.SetTsRateBps(_bitrate) != DTAPI_RESULT.DTAPI_OK)
                    return;

                // Set transmit control -> Start
                if (_tsOut.SetTxControl(3) != DTAPI_RESULT.DTAPI_OK)
                    return;
                // Reached only when every call above returned DTAPI_OK.
                _Inited = true;
            }
        }

        public int GetFifoSize()
        {
            lock (_tsOut)
            {
                int fifoSize = 0;
                // Size is read only while started; otherwise 0 is returned.
                if (_Inited)
                    _tsOut.GetFifoSize(ref fifoSize);
                return fifoSize;
            }
        }

        public int GetFifoLoad()
        {
            lock (_tsOut)
            {
                int fifoLoad = 0;
                // Unlike GetFifoSize, the load is read whenever the channel is attached, including
                // before a start.
                if (_tsOut.IsAttached())
                    _tsOut.GetFifoLoad(ref fifoLoad);
                return fifoLoad;
            }
        }

        public bool GetIsFifoUnderflow()
        {
            lock (_tsOut)
            {
                if (!_tsOut.IsAttached())
                    return false;
                int flags = 0, cntrs = 0;
                _tsOut.GetFlags(ref flags, ref cntrs);
                // Reports true when the bit with value 2 is clear in the returned flags; a
                // detached channel reports false.
                if ((flags & 2) == 0)
                    return true;
                return false;
            }
        }

        public int GetUdpLocalNicBitrate()
        {
            lock (_tsOut)
            {
                // -1 lets callers tell "not started" apart from a real rate reading of 0.
                if (!_Inited)
                    return -1;
                int currBitrate = 0;
                _tsOut.GetTsRateBps(ref currBitrate);
                return currBitrate;
            }
        }

        public void SetUdpLocalNicBitrate(int bitrate)
        {
            lock (_tsOut)
            {
                // Stored first so a later StartUdpLocalNic applies it even if the channel is not
                // running now.
                _bitrate = bitrate;
                if (!_Inited)
                    return;
                // Set bitrate
                DTAPI_RESULT result = _tsOut.SetTsRateBps(bitrate);
                if (result != DTAPI_RESULT.DTAPI_OK)
                {
                    System.Console.WriteLine("SetTsRateBps Error: {0}", result);
                }
            }
        }
        public void WriteUdpLocalNic(byte[] buffer, int size)
        {
            lock (_tsOut)
            {
                if (!_Inited)
                    return;
                // Passes the first size bytes of buffer; a failure is only printed, and the caller
                // gets no result.
                DTAPI_RESULT result = _tsOut.Write(buffer, size);
                if (result != DTAPI_RESULT.DTAPI_OK)
                {
                    System.Console.WriteLine("UpdWrite Error: {0}", result);
                }
            }
        }
    }
}
