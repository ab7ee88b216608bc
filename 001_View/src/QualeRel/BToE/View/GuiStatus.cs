/*
 * A plain, mutable set of state for the user interface: which actions are enabled, the status and
 * balloon texts, the last known IP, and the icon to show. It has no logic beyond a ToString for
 * logs.
 */
using System.Drawing;

namespace QualeRel.BToE.View
{
    public class GuiStatus
    {
        public bool IsConnectionEnable { get; set; }
        public bool IsEnterPairCodeEnable { get; set; }
        public bool IsPhoneWebEnable { get; set; }
        public string AllowedAction { get; set; }
        public string Description { get; set; }
        public string BalloonText { get; set; }
        public string LastknownIP { get; set; }
        public Icon Icon { get; set; }

        /// <summary>
        /// Only the two enable flags, AllowedAction and Description are written. IsPhoneWebEnable,
        /// BalloonText, LastknownIP and Icon are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("IsConnectionEnable:{0}, IsEnterPairCodeEnable:{1}, AllowedAction:{2}, Description:{3}",
                                 IsConnectionEnable, IsEnterPairCodeEnable, AllowedAction, Description);
        }
    }
}
