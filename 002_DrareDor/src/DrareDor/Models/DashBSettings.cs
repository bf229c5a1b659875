/*
 * Holds display and timing settings as plain settable properties.
 */
namespace DrareDor.Models
{
    public class DashBSettings
    {
        public string AppType { get; set; }
        public string Logo { get; set; }
        public string FontSize { get; set; }
        public string TopBarColor { get; set; }
        public string WaitTimeOrder { get; set; }
        /// <summary>
        /// PageRefreshTime, PageSize and Loopinterval are non-nullable ints, so they read as 0 when
        /// never set.
        /// </summary>
        public int PageRefreshTime { get; set; }
        public int PageSize { get; set; }
        public int Loopinterval { get; set; }
        public string Video { get; set; }
        public string Message { get; set; }
        public string ApplicationName { get; set; }
        public string ShowRegisterButton { get; set; }
        public string BottomText { get; set; }
        public string FooterText { get; set; }
        public string HeaderText { get; set; }
        public string BralaNixBgClass { get; set; }
        public string BgClass { get; set; }
        /// <summary>
        /// IdleTimePopupTime, RedirectPageWaitTime and ShowRegisterButton are strings, not numbers
        /// or bools, so callers must parse them.
        /// </summary>
        public string IdleTimePopupTime { get; set; }
        public string RedirectPageWaitTime { get; set; }
        public string LanguageSelection { get; set; }
    }

}
