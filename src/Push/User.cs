/*
 * Holds the per-call recipient limit that SharedMessage checks, and a static current user id.
 */
using System;

namespace dravaza.sdk.win.Push
{
    class User
    {
        /// <summary>
        /// 单次推送的最大帐号数
        /// </summary>
        public const int PUSH_MAX_COUNT = 5000;

        public User()
        {

        }

        public static String Current_User_ID = "";
    }
}
