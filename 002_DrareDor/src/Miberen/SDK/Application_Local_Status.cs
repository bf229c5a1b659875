/*
 * Locally kept login state: whether someone is logged in, who, the last chosen factor and last
 * login times. Times and the expiry are stored as strings, so callers own their format and
 * parsing.
 */
using System;

namespace Miberen.SDK
{
    public class Application_Local_Status
    {
        public bool is_loogedin { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string full_user_name { get; set; }
        public string last_selected_authfactor { get; set; }
        public string last_loggedin_user { get; set; }
        public string last_loggedin_time { get; set; }
        public string last_loggedin_time_pwd { get; set; }
        public string pwd_auth_expry_datetime { get; set; }
        public string Version { get; set; }
    }
}
