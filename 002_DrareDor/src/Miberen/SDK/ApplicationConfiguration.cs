/*
 * Application settings: a name, a type and a list of advanced option sets, each flattening login,
 * inactivity, session-end, process-kill and help-desk options into plain properties.
 */
using System.Collections.Generic;

namespace Miberen.SDK
{
    public class ApplicationConfiguration
    {
        public string applicationName { get; set; }
        public string applicationType { get; set; }
        /// <summary>
        /// Null until set; it is a list, so more than one option set can be carried.
        /// </summary>
        public List<AdvConfiguration> advancedConfiguration { get; set; }
    }

    /// <summary>
    /// Property names are used as written as serialized names, since no attribute renames them.
    /// </summary>
    public class AdvConfiguration
    {
        public string login_options_tile_view { get; set; }
        public bool user_self_support { get; set; }
        public bool username_display_on_screen { get; set; }
        public int password_authentication { get; set; }
        public int password_authentication_expiry { get; set; }
        public string default_auth_code { get; set; }
        public string exclude_user_group { get; set; }
        public string login_as { get; set; }
        public string work_group { get; set; }
        public string user_group { get; set; }
        public bool rfid_only { get; set; }
        public bool tap_to_logoff { get; set; }
        public string logoff_action { get; set; }
        public List<string> Application_start { get; set; }
        public int inactivity_period { get; set; }
        public SessionEndAction session_end_action { get; set; }
        public bool kill_app_process { get; set; }
        public bool kill_background_process { get; set; }
        /// <summary>
        /// Two string lists kept apart, one named for exclusion and one for explicit entries; each
        /// is null until set.
        /// </summary>
        public List<string> kill_application_exclude { get; set; }
        public List<string> kill_application_explicit { get; set; }
        public string help_desk_information { get; set; }
        public bool authenticate_user_for_enrollment { get; set; }
    }
}
