// STAND-IN for the decoder licence wrapper (namespace DVBDECWRAPPER), which no package registry
// serves. It is a licence check that always refuses: no card is licensed and no licensed
// demodulator is ever handed out, so the program stops at its own licence message. No key,
// setting or switch passes it.
namespace DVBDECWRAPPER
{
    public class DvbDec
    {
        /// <summary>
        /// Tells whether the card with this serial number holds a DVB-T2 decoder licence and, when
        /// a demodulator is given, unlocks it; here no card does.
        /// </summary>
        public bool TestT2License(long serial, object demod)
        {
            return false;
        }

        /// <summary>
        /// The demodulator that TestT2License unlocked; here there never is one.
        /// </summary>
        public object GetT2LicensedObj()
        {
            return null;
        }
    }
}
