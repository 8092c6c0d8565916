/*
 * Extends the roster contact with directory fields such as department, duty, account, mobile and
 * sex. It only has a parameterless constructor, so every field, including the inherited ones, must
 * be assigned through its property setter.
 */
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win.Bean
{
    public class StaffBean : RosterBean
    {
        public string Ldap_UID
        {
            set;
            get;
        }
        public string DeptId
        {
            set;
            get;
        }

        public string DeptName
        {
            set;
            get;
        }

        public string Duty
        {
            set;
            get;
        }

        public string LoginAccount
        {
            set;
            get;
        }

        public string Mobile
        {
            set;
            get;
        }

        public string Sex
        {
            set;
            get;
        }
        // <summary>
        // 0：双向好友，1：我关注的，2：关注我的，3：联系人
        // </summary>
        public int Both
        {
            set;
            get;
        }
        public StaffBean()
        {

        }
    }// end class
}
