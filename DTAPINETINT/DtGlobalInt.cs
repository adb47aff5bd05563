using System;
using DTAPINET;

namespace DTAPINETINT
{
    public partial class DtGlobalInt : DtGlobal
    {
        /// <summary>
        /// Scans for hardware functions with the fourth argument of the full overload fixed to
        /// false and the last to 0; only the inclusion of IP devices is left to the caller.
        /// </summary>
        public static DTAPI_RESULT DtapiHwFuncScan(int NumEntries, ref int NumEntriesResult, DtHwFuncDesc [] rHwFuncs, bool InclIpDvcs)
        {
            return DtapiHwFuncScan(NumEntries, ref NumEntriesResult, rHwFuncs, false, InclIpDvcs, 0);
        }

        /// <summary>
        /// Same scan with IP devices left out.
        /// </summary>
        public static DTAPI_RESULT DtapiHwFuncScan(int NumEntries, ref int NumEntriesResult, DtHwFuncDesc [] rHwFuncs)
        {
            return DtapiHwFuncScan(NumEntries, ref NumEntriesResult, rHwFuncs, false, false, 0);
        }
    }
    

    public partial class DtDeviceInt : DTAPINET.DtDevice
    {
        unsafe private Dtapi.DtDeviceInt* m_pDtDeviceInt;
        unsafe protected internal void* m_pDtDeviceIntDerived;

        /// <summary>
        /// Attaches by serial number with the extra flag of the full overload set to false.
        /// </summary>
        public DTAPI_RESULT AttachToSerial(Int64 SerialNumber)
        {
            return AttachToSerial(SerialNumber, false);
        }

        public DTAPI_RESULT AttachToSlot(int PciBusNumber, int SlotNumber)
        {
            return AttachToSlot(PciBusNumber, SlotNumber, false);
        }

        /// <summary>
        /// Attaches to the first card of the given type, device number 0.
        /// </summary>
        public DTAPI_RESULT AttachToType(int TypeNumber)
        {
            return AttachToType(TypeNumber, 0, false);
        }

        public DTAPI_RESULT AttachToType(int TypeNumber, int DeviceNo)
        {
            return AttachToType(TypeNumber, DeviceNo, false);
        }

        public DTAPI_RESULT EepromEraseJtag(int ResId)
        {
            return EepromEraseJtag(ResId, false);
        }

        /// <summary>
        /// Calls the native library directly through m_pDtDeviceInt, so the device must have been
        /// built from a valid native pointer.
        /// </summary>
        unsafe public DTAPI_RESULT EepromExclAccess(bool Excl)
        {
            return (DTAPI_RESULT)Dtapi.DtapiInt.DtDeviceIntEepromExclAccess(m_pDtDeviceInt, Excl);
        }
        public DTAPI_RESULT EepromProgramJtag(int ResId)
        {
            return EepromProgramJtag(ResId, false);
        }

        /// <summary>
        /// Passing -1 as the last argument applies the full overload's default for that parameter.
        /// </summary>
        public DTAPI_RESULT RegRead(UInt32 Offset, ref UInt32 Data)
        {
            return RegRead(Offset, ref Data, -1);
        }

        /// <summary>
        /// Mask and Shift pass unchanged to the full overload; the last argument is -1 as in
        /// RegRead.
        /// </summary>
        public DTAPI_RESULT RegReadMasked(UInt32 Offset, ref UInt32 Data, UInt32 Mask, int Shift)
        {
            return RegReadMasked(Offset, ref Data, Mask, Shift, -1);
        }

        public DTAPI_RESULT RegWrite(UInt32 Offset, int Data)
        {
            return RegWrite(Offset, Data, -1);
        }

        public DTAPI_RESULT RegWriteMasked(UInt32 Offset, UInt32 Data, UInt32 Mask, int Shift)
        {
            return RegWriteMasked(Offset, Data, Mask, Shift, -1);
        }

        public DTAPI_RESULT VpdFormat()
        {
            return VpdFormat(-1);
        }

        /// <summary>
        /// FormatAs is passed as given; the flag argument is always false and the last argument
        /// always -1 here.
        /// </summary>
        unsafe public DTAPI_RESULT VpdFormat(int FormatAs)
        {
            return (DTAPI_RESULT)Dtapi.DtapiInt.DtDeviceIntVpdFormat(m_pDtDeviceInt, FormatAs, false, -1);
        }

        /// <summary>
        /// Leaves the native pointers unset, so EepromExclAccess and VpdFormat, which go to the
        /// native library directly, are not for a device built this way.
        /// </summary>
        public DtDeviceInt()
        {
        }

        unsafe public DtDeviceInt(void* pDtDeviceIntDerived) : base(pDtDeviceIntDerived)
        {
            bool bConstructorOk = false;
            // The flag starts false and is set only as the last step of the try, so any exception
            // while storing the pointers leaves it false and the finally block releases what the
            // base constructor already set up.
            try
            {
                // Both fields hold the same native pointer: m_pDtDeviceInt is the typed view used
                // for the internal native calls, while m_pDtDeviceIntDerived keeps the untyped
                // pointer for derived classes.
                m_pDtDeviceInt = (Dtapi.DtDeviceInt*)pDtDeviceIntDerived;
                m_pDtDeviceIntDerived = pDtDeviceIntDerived;
                //successful completion
                bConstructorOk = true;
            }
            finally
            {
                if (!bConstructorOk)
                {
                    //constructor failed: free managed and unmanaged resources of the base instance
                    base.Dispose(true);
                }
            }
        }

        private void DisposeManaged()
        {
            DtapiDestroy();
        }

        /// <summary>
        /// Free 
        ///  - managed   resources by calling the Dispose() method of all derived instances and
        ///  - unmanaged resources by calling the DTAPIDestroy() method of all derived instances.
        /// </summary>
        /// <param name="Flag">
        /// True  => Managed and unmanaged resources shall be freed
        /// False => Only unmanaged resources shall be freed
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool Flag)
        {
            // Both branches end in base.Dispose inside a finally, so the base instance is always
            // released even when DtapiDestroy throws.
            if(Flag)
            {
                try
                {
                    //free managed resources
                    DisposeManaged();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
            else
            {
                // Without a managed dispose pass this branch calls DtapiDestroy directly, reaching
                // the same native teardown as DisposeManaged.
                try
                {
                    //free unmanaged resources
                    DtapiDestroy();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
        }
    }

    public partial class DtInpChannelInt : DTAPINET.DtInpChannel
    {
        unsafe private Dtapi.DtInpChannelInt* m_pDtInpChannelInt;

        private void DisposeManaged()
        {
            DtapiDestroy();
        }

        /// <summary>
        /// Free 
        ///  - managed   resources by calling the Dispose() method of all derived instances and
        ///  - unmanaged resources by calling the DTAPIDestroy() method of all derived instances.
        /// </summary>
        /// <param name="Flag">
        /// True  => Managed and unmanaged resources shall be freed
        /// False => Only unmanaged resources shall be freed
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool Flag)
        {
            // Both branches end in base.Dispose inside a finally, so the base channel is always
            // released even when DtapiDestroy throws.
            if(Flag)
            {
                try
                {
                    //free managed resources
                    DisposeManaged();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
            else
            {
                try
                {
                    //free unmanaged resources
                    DtapiDestroy();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
        }
    }

    public partial class DtOutpChannelInt : DTAPINET.DtOutpChannel
    {
        unsafe private Dtapi.DtOutpChannelInt* m_pDtOutpChannelInt;

        private void DisposeManaged()
        {
            DtapiDestroy();
        }

        /// <summary>
        /// Free 
        ///  - managed   resources by calling the Dispose() method of all derived instances and
        ///  - unmanaged resources by calling the DTAPIDestroy() method of all derived instances.
        /// </summary>
        /// <param name="Flag">
        /// True  => Managed and unmanaged resources shall be freed
        /// False => Only unmanaged resources shall be freed
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool Flag)
        {
            // Both branches end in base.Dispose inside a finally, so the base channel is always
            // released even when DtapiDestroy throws.
            if(Flag)
            {
                try
                {
                    //free managed resources
                    DisposeManaged();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
            else
            {
                try
                {
                    //free unmanaged resources
                    DtapiDestroy();
                }
                finally
                {
                    //free unmanaged resources
                    base.Dispose(Flag);
                }
            }
        }
    }
}
