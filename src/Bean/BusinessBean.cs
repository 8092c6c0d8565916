/*
 * Holds a business payload of code, id, data and notice info in one Hashtable. The string
 * constructor parses JSON text into Hashtables, the object constructor stores its values as given,
 * and the properties read back from that table.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace dravaza.sdk.win.Bean {
    public class BusinessBean {
        Hashtable bean = new Hashtable();
        public BusinessBean(String code, String id, String data, String noticeinfo) {
            bean.Add("code", code);
            bean.Add("id", id);
            // A null or empty JSON string stores a null entry. Any other text must deserialize
            // into a Hashtable, or the constructor throws.
            bean.Add("data", String.IsNullOrEmpty(data) ? null : (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable)));
            bean.Add("noticeinfo", String.IsNullOrEmpty(noticeinfo) ? null : (Hashtable)JsonConvert.DeserializeObject(noticeinfo, typeof(Hashtable)));
        }
        public BusinessBean(String code, String id, object data, Hashtable noticeinfo) {
            bean.Add("code", code);
            bean.Add("id", id);
            bean.Add("data", data);
            bean.Add("noticeinfo", noticeinfo);
        }
       
        /// <summary>
        /// Returns the live table, so any edit made through it changes what the properties return.
        /// </summary>
        public Hashtable GetBean() {
            return bean;
        }

        public String Code {
            get {
                // ToString is called on the stored value, so a null code makes this getter throw.
                return bean["code"].ToString();
            }
        }

        public String Id {
            get {
                return bean["id"].ToString();
            }
        }

        public object Data {
            get {
                return bean["data"];
            }
        }

        public Hashtable NoticeInfo {
            get {
                return (Hashtable)bean["noticeinfo"];
            }
        }
    }
}
