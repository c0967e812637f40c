using System;
using System.Collections.Generic;

namespace in_ad_sync_worker
{
    public class Syvidex_Config
    {
        /// <summary>
        /// Holds the other settings as one encrypted JSON string; the tests decrypt it with the key
        /// derived from the host name and read CompanyCode and Port from the result.
        /// </summary>
        public string config { get; set; }
        public string apiurl { get; set; }
        public string key { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public string MQUrl { get; set; }
        public string CompanyCode { get; set; }
    }

    public class res
    {
        public Syvidex_Config data { get; set; }
    }

    public class mqmes
    {
        public string type { get; set; }
        /// <summary>
        /// Dynamic because an auth request sends an encrypted string here, while syncgrp requests
        /// and all answers send an object.
        /// </summary>
        public dynamic payload { get; set; }
    }

    public class payload
    {
        public string domain { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string group { get; set; }
        /// <summary>
        /// Answers to auth fill success, message and code: a wrong password gives
        /// ERROR_LOGON_FAILURE with 1326, and a non-member gives Group with the lowercased group
        /// name.
        /// </summary>
        public bool? success { get; set; }
        public string message { get; set; }
        public string code { get; set; }
        public List<ADUser> users { get; set; }
    }

    public class AuthResult
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public List<string> Groups { get; set; }
        public string Code { get; set; }
    }

    public class ADUser
    {
        public string userid { get; set; }
        public string firstname { get; set; }
        public string surname { get; set; }
        public string email { get; set; }
        public bool enabled { get; set; }
        public bool islockedout { get; set; }
        public string name { get; set; }
        public string guid { get; set; }
    }

    public class AD_Log
    {
        public Auth Last_Auth { get; set; }
        public Sync Last_Sync { get; set; }
    }

    public class Auth
    {
        public DateTime Timestamp { get; set; }
        public ADUser User { get; set; }
        public bool Success { get; set; }
    }

    public class Sync
    {
        public DateTime Timestamp { get; set; }
        public List<ADUser> Users { get; set; }
        public string Group { get; set; }
        public string Domain { get; set; }
    }
}
