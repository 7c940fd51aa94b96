/*
 * Plain settable properties for one software user's account, contact, login and status data, with
 * no logic of their own.
 */
namespace PelvaRex
{
    /// <summary>
    /// 软件用户
    /// </summary>
    internal class User
    {
        public string mail { get; set; }

        public string validateCode { get; set; }

        public string telephone { get; set; }

        public bool isAdmin { get; set; }

        public string userName { get; set; }

        public int userId { get; set; }

        public int loginCount { get; set; }

        public string lastLoginIp { get; set; }

        /// <summary>
        /// isEnable and isActivate are strings, unlike isAdmin, which is a bool.
        /// </summary>
        public string isEnable { get; set; }

        public string token { get; set; }

        public string lastLoginTime { get; set; }

        public string password { get; set; }

        public string createTime { get; set; }

        public int id { get; set; }

        public string account { get; set; }

        public string isActivate { get; set; }

    }
}
