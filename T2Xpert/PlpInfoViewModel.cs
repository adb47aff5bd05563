/*
 * Holds the values for one PLP as plain get/set properties over private fields, with no change
 * notification, so a bound view only refreshes when the whole object is replaced in its list.
 * PlpListViewModel keys entries on Id: a new object with an existing Id replaces the old one.
 * Numeric values are kept as int or float; modulation, code rate and similar values are kept as
 * ready-made strings. ModStr and CodStr map small indexes to display text.
 */
namespace T2Xpert
{
    public class PlpInfoViewModel
    {
        #region fields
        /// <summary>
        /// _id is the key PlpListViewModel uses to match entries; _type is a separate number not
        /// used for matching.
        /// </summary>
        int _id, _type;
        /// <summary>
        /// The plain Avg/Max/Min values and the His-prefixed set are independent fields; nothing in
        /// this class derives one set from the other.
        /// </summary>
        float _mer, _ldpcAvg, _ldpcMax, _ldpcMin, _ldpcHisAvg, _ldpcHisMax, _ldpcHisMin;
        int _blocksAvg, _blocksMax, _blocksMin, _blocksHisAvg, _blocksHisMax, _blocksHisMin;
        /// <summary>
        /// These are stored as display strings, not codes, so whoever fills the object does any
        /// conversion before setting them.
        /// </summary>
        string _inBandFlag, _modulation, _codRate, _fecType, _rotation;
        int _frameInterval;
        string _payloadType;
        int _tiType, _tiLen;
        string _hem, _npd;
        int _groupID;
        #endregion

        #region funcs
        /// <summary>
        /// Two objects with the same Id count as the same PLP in PlpListViewModel.AddPlp, which
        /// replaces the earlier one at its position.
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string InBandFlag
        {
            get { return _inBandFlag; }
            set { _inBandFlag = value; }
        }
        public string Modulation
        {
            get { return _modulation; }
            set { _modulation = value; }
        }
        public string CodRate
        {
            get { return _codRate; }
            set { _codRate = value; }
        }
        public string FecType
        {
            get { return _fecType; }
            set { _fecType = value; }
        }
        public string Rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }
        public int FrameInterval
        {
            get { return _frameInterval; }
            set { _frameInterval = value; }
        }

        /// <summary>
        /// TIType and TILen are numbers, while the similar header fields such as HEM and NPD are
        /// strings.
        /// </summary>
        public int TIType
        {
            get { return _tiType; }
            set { _tiType = value; }
        }
        public string PayloadType
        {
            get { return _payloadType; }
            set { _payloadType = value; }
        }
        public int TILen
        {
            get { return _tiLen; }
            set { _tiLen = value; }
        }
        public int Type
        {
            get { return _type; }
            set { _type = value; }
        }
        /// <summary>
        /// Stored as given; this class applies no scaling or rounding to any of the float
        /// statistics.
        /// </summary>
        public float MER
        {
            get { return _mer; }
            set { _mer = value; }
        }
        public float LDPCAvg
        {
            get { return _ldpcAvg; }
            set { _ldpcAvg = value; }
        }
        public float LDPCMin
        {
            get { return _ldpcMin; }
            set { _ldpcMin = value; }
        }
        public float LDPCMax
        {
            get { return _ldpcMax; }
            set { _ldpcMax = value; }
        }
        public float LDPCHisAvg
        {
            get { return _ldpcHisAvg; }
            set { _ldpcHisAvg = value; }
        }
        public float LDPCHisMin
        {
            get { return _ldpcHisMin; }
            set { _ldpcHisMin = value; }
        }
        public float LDPCHisMax
        {
            get { return _ldpcHisMax; }
            set { _ldpcHisMax = value; }
        }
        public int BlocksAvg
        {
            get { return _blocksAvg; }
            set { _blocksAvg = value; }
        }
        public int BlocksMin
        {
            get { return _blocksMin; }
            set { _blocksMin = value; }
        }
        public int BlocksMax
        {
            get { return _blocksMax; }
            set { _blocksMax = value; }
        }
        public int BlocksHisAvg
        {
            get { return _blocksHisAvg; }
            set { _blocksHisAvg = value; }
        }
        public int BlocksHisMin
        {
            get { return _blocksHisMin; }
            set { _blocksHisMin = value; }
        }
        public int BlocksHisMax
        {
            get { return _blocksHisMax; }
            set { _blocksHisMax = value; }
        }
        /// <summary>
        /// Plain value; grouping by this number is not done here.
        /// </summary>
        public int GroupID
        {
            get { return _groupID; }
            set { _groupID = value; }
        }
        public string NPD
        {
            get { return _npd; }
            set { _npd = value; }
        }
        public string HEM
        {
            get { return _hem; }
            set { _hem = value; }
        }
        #endregion

        /// <summary>
        /// Index-to-text table: index 0 gives "BPSK" and index 2 gives "16QAM"; an index of 5 or
        /// more throws IndexOutOfRangeException.
        /// </summary>
        public string[] ModStr = new string[] { "BPSK", "QPSK", "16QAM", "64QAM", "256QAM" };
        /// <summary>
        /// The order does not follow rate size: indexes 0 to 5 run from "1/2" to "5/6", then index
        /// 6 gives "1/3" and index 7 gives "2/5".
        /// </summary>
        public string[] CodStr = new string[] { "1/2", "3/5", "2/3", "3/4", "4/5", "5/6", "1/3", "2/5" };
    }
}
