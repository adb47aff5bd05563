/*
 * Provides the two wait handles a worker thread waits on, one for new data and one for an exit
 * request. Also provides a fixed-size byte ring buffer with wrap-around read and write, and a
 * holder for complex-float plot points with an update flag.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DTAPINET;
namespace T2Xpert
{
    /// <summary>
    /// Synchronisation objects
    /// </summary>
    public class SyncEvents
    {
        /// <summary>
        /// These are indices into EventArray and match what WaitHandle.WaitAny returns.
        /// </summary>
        public const int NEW_ITEM = 0;
        public const int EXIT_THREAD = 1;

        private EventWaitHandle _newItemEvent;
        private EventWaitHandle _exitThreadEvent;
        private WaitHandle[] _eventArray;

        public SyncEvents()
        {
            // Auto-reset lets each Set release one waiter and then clear itself. The manual-reset
            // exit event stays signalled, so every later wait also sees the exit request.
            _newItemEvent = new AutoResetEvent(false);
            _exitThreadEvent = new ManualResetEvent(false);

            _eventArray = new WaitHandle[2];
            _eventArray[NEW_ITEM] = _newItemEvent;
            _eventArray[EXIT_THREAD] = _exitThreadEvent;
        }

        /// <summary>
        /// tell thread to exit
        /// </summary>
        public EventWaitHandle ExitThreadEvent
        {
            get { return _exitThreadEvent; }
        }

        /// <summary>
        /// packets in buffer
        /// </summary>
        public EventWaitHandle NewItemEvent
        {
            get { return _newItemEvent; }
        }

        /// <summary>
        /// the array  of eventhandles
        /// </summary>
        public WaitHandle[] EventArray
        {
            get { return _eventArray; }
        }
    }

    /// <summary>
    /// ciruclar buffer class
    /// </summary>
    public class CircBuf
    {
        /// <summary>
        /// _rdIdx and _wrIdx are equal when the buffer is empty. Load is their distance modulo the
        /// array length.
        /// </summary>
        private byte[] _buf;
        private int _rdIdx;
        private int _wrIdx;

        public CircBuf(int size)
        {
            _buf = new byte[size];
            Clear();
        }

        private int BufSize()
        {
            return _buf.Length;
        }

        /// <summary>
        /// Four bytes fewer than the array are usable, so the write index can never catch up with
        /// the read index. For example, a 16-byte array holds at most 12 bytes.
        /// </summary>
        public int Capacity()
        {
            return (_buf.Length - 1 - 3);
        }

        public void Clear()
        {
            _rdIdx = _wrIdx = 0;
        }

        public int Free()
        {
            return (Capacity() - Load());
        }

        private void IncrRdIdx(int inc)
        {
            if ((_rdIdx += inc) >= BufSize())
            {
                _rdIdx -= BufSize();
            } 
        }
        
        private void IncrWrIdx(int inc)
        {
            if ((_wrIdx += inc) >= BufSize())
            {
                _wrIdx -= BufSize();
                Debug.Assert(_wrIdx < BufSize());
            }
        }

        private int RdIdx()
        {
            return _rdIdx;
        }

        private int WrIdx()
        {
            return _wrIdx;
        }

        /// <summary>
        /// Gives the free bytes that can be written in one copy without wrapping. With size 16,
        /// rd=10 and wr=4: free = 12-10 = 2 and the flat run = 6, so the result is 2.
        /// </summary>
        public int FreeFlat()
        {
            int rd = _rdIdx;
            int wr = _wrIdx;

            int free = Capacity() - ((wr >= rd ? wr - rd : BufSize() - (rd - wr)));
            int flat = (rd > wr ? rd : BufSize()) - wr;

            return (Math.Min(free, flat));
        }

        public int Load()
        {
            int rd = _rdIdx;
            int wr = _wrIdx;

            if (wr < rd)
            {
                return BufSize() - (rd - wr);
            }
            return wr - rd;
        }

        /// <summary>
        /// Gives the stored bytes readable in one copy up to the array end. With size 16, rd=10 and
        /// wr=4 this is 6, while Load is 10.
        /// </summary>
        public int LoadFlat()
        {
            int rd = _rdIdx;
            int wr = _wrIdx;

            return ((wr >= rd ? wr : BufSize()) - rd);
        }

        /// <summary>
        /// Assumes len is at most Load(). It copies up to the array end, wraps, and copies the rest
        /// from index 0.
        /// </summary>
        public void Read(byte[] dest, int idx, int len)
        {
            int split = Math.Min(len, BufSize() - _rdIdx);
            Array.Copy(_buf, _rdIdx, dest, idx, split);
            IncrRdIdx(split);
            idx += split;
            len -= split;
            if (len == 0)
            {
                return;
            }
            Array.Copy(_buf, _rdIdx, dest, idx, len);
            IncrRdIdx(len);
        }

        public void Write(byte[] src, int idx, int len)
        {
            // An oversized write throws before any byte is copied, so the buffer is left
            // unchanged.
            if (len > Free() )
            {
                throw (new Exception("Data does not fit"));
            }
            int first = Math.Min(len, BufSize() - _wrIdx);
            Array.Copy(src, idx, _buf, _wrIdx, first);
            IncrWrIdx(first);
            idx += first;
            len -= first;
            if (len == 0)
            {
                return;
            }
            Array.Copy(src, idx, _buf, _wrIdx, len);
            IncrWrIdx(len);
        }
    }

    class PlotPoints
    {
        public DtComplexFloat[] _points = new DtComplexFloat[0];
        public bool _pointsUpdate = false;
    }
}
