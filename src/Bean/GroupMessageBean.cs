/*
 * A message bean for group chat. Both constructors pass every argument unchanged to MessageBean,
 * with the content given either as text or as a Hashtable. The class adds only the group id and
 * group name, which callers set after construction.
 */
using System;
using System.Linq;
using System.Collections;
using dravaza.sdk.win.Client;
using Newtonsoft.Json;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win.Bean {
    public class GroupMessageBean : MessageBean {

        public GroupMessageBean(String id, String from, String to, String nickname, String sendtime, IMConst.IM_MESSAGE_TYPE type, String content)
            : base(id, from, to, nickname, sendtime, type, content) {
        }

        public GroupMessageBean(String id, String from, String to, String nickname, String sendtime, IMConst.IM_MESSAGE_TYPE type, Hashtable content)
            : base(id, from, to, nickname, sendtime, type, content) {

        }

        public String Groupid {
            get;
            set;
        }
        public string GroupName {
            get;
            set;
        }
    }
}
