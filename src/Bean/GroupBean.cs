using agsXMPP.protocol.iq.group;

namespace dravaza.sdk.win.Bean
{
    /// <summary>
    /// 群组
    /// </summary>
    public class GroupBean
    {
        /// <summary>
        /// 群组新成员加入方式。
        /// </summary>
        public string add_member_method { get; set; }
        /// <summary>
        /// 创建人。户帐号，一般创建人默认成为管理者。
        /// </summary>
        public string Creator { get; set; }
        /// <summary>
        /// 用户ID。加入时返回ID。
        /// </summary>
        public string EmployeeId { get; set; }
        /// <summary>
        /// 昵称。加入时返回昵称。
        /// </summary>
        public string EmployeeNick { get; set; }
        /// <summary>
        /// 备注。加入时返回的签名。
        /// </summary>
        public string EmployeeNote { get; set; }
        /// <summary>
        /// 头像。使用姓名首拼命名的头像文件路径。加入时返回路径。
        /// </summary>
        public string EmployeePhoto { get; set; }
        /// <summary>
        /// 被添加者的身份：0--成员 1--管理者
        /// </summary>
        public int EmployeeBoth { get; set; }
        /// <summary>
        /// 群组分类。key 对应关系详见 4.2.2. 终端支持多个群分类，<,>,2>,3>,],^,_,`,{,|,},~
        /// </summary>
        public string GroupClass { get; set; }
        /// <summary>
        /// 群组描述。具体内容
        /// </summary>
        public string GroupDesc { get; set; }
        /// <summary>
        /// 群组ID。
        /// </summary>
        public string GroupId { get; set; }
        /// <summary>
        /// 群组名称。不小于60字节。一个汉字2字节。
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// 群公告。不小于200字节。一个汉字2字节。
        /// </summary>
        public string GroupPost { get; set; }

        /// <summary>
        /// 群规。不小于200字节。一个汉字2字节。
        /// </summary>
        public string GroupRole { get; set; }
        /// <summary>
        /// 群徽标。
        /// </summary>
        public string GroupLogo { get; set; }
        /// <summary>
        /// 群状态。 1--正常数据 2--已删除数据
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Leaves every string null and EmployeeBoth 0.
        /// </summary>
        public GroupBean()
        {

        }

        /// <summary>
        /// Copies an XMPP GroupItem field by field. Photo and role are not taken from the item.
        /// </summary>
        public GroupBean(GroupItem item)
        {
            this.add_member_method = item.add_member_method;
            this.Creator = item.Creator;
            this.EmployeeId = item.EmployeeId;
            this.EmployeeNick = item.EmployeeNick;
            this.EmployeeNote = item.EmployeeNote;
            // Photo starts empty and EmployeeBoth starts at 0, which the doc above defines as an
            // ordinary member.
            this.EmployeePhoto = "";
            this.EmployeeBoth = 0;
            this.GroupClass = item.GroupClass;
            this.GroupDesc = item.GroupDesc;
            this.GroupId = item.GroupId;
            this.GroupName = item.GroupName;
            this.GroupPost = item.GroupPost;
            this.GroupRole = item.GroupRole;
            this.GroupLogo = item.GroupLogo;
            // State stays a string, "1" for normal or "2" for deleted per its doc, so compare it
            // as text.
            this.State = item.State;
        }
    }
}
