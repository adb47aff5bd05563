/*
 * Holds four integer values describing one PLP entry, settable either through the four-argument
 * constructor or property by property.
 */
namespace T2Xpert
{
    public class PlpIdInfo
    {
        #region public properties
        public PlpIdInfo()
        {
        }

        public PlpIdInfo(int plpId, int groupId, int type, int plpIdx)
        {
            PlpId = plpId;
            GroupId = groupId;
            Type = type;
            PlpIdx = plpIdx;
        }

        public int PlpId { get; set; }
        public int GroupId { get; set; }
        public int Type { get; set; }
        public int PlpIdx { get; set; }
        #endregion
    }
}
