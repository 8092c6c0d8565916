/*
 * Holds contact-list state in two separate lists. One collects roster entries built from XMPP
 * roster items; the other holds group names, with helpers to add, remove, rename and look them up.
 * Three public fields hold default display names for built-in groups.
 */
using System;
using System.Collections.Generic;
using dravaza.sdk.win.Bean;
using agsXMPP.protocol.iq.roster;

namespace dravaza.sdk.win.bean {
    /// <summary>
    /// 联系人, 
    /// </summary>
    /// 
    public class RosterData {

        public string m_DefaultGroupName = "内部联系人";
        public string m_DefaultRecentContacts = "最近联系人";
        public string m_DefaultMyDrive = "我的设备";

        private List<String> groupLst = new List<String>();

        /// <summary>
        /// 联系人
        /// </summary>
        List<RosterBean> RosterItems = new List<RosterBean>();

        bool loadEnd = false;
        public bool LoadEnd {
            get { return loadEnd; }
            // Setting this to true swaps in a new empty roster list. A list fetched earlier
            // through GetXmpptRosterItems is then no longer the one being filled.
            set {
                loadEnd = value;
                if (value) {
                    RosterItems = new List<RosterBean>();
                }
            }
        }

        public RosterData() {
            
        }

        public void AddXmppRosterItem(RosterItem item) {
            RosterItems.Add(new RosterBean(item));
        }

        public List<dravaza.sdk.win.Bean.RosterBean> GetXmpptRosterItems() {
            return RosterItems;
        }

        public List<String> GroupList {
            get { return groupLst; }
        }

        public void removeGroup(string name) {
            if (groupLst.Contains(name))
                groupLst.Remove(name);
        }

        /// <summary>
        /// Adding a name that is already present does nothing, and removeGroup likewise ignores an
        /// absent name.
        /// </summary>
        public void addGroup(string name) {
            if (!groupLst.Contains(name))
                groupLst.Add(name);
        }

        /// <summary>
        /// newName is appended at the end whether or not oldName was present, so this also works as
        /// an add and does not keep oldName's position.
        /// </summary>
        public void UpdateGroup(string oldName, string newName) {
            if (groupLst.Contains(oldName)) {
                groupLst.Remove(oldName);
            }
            groupLst.Add(newName);
        }

        public bool containsGroup(string name) {
            return groupLst.Contains(name);
        }
    }
}
