/*
 * Builds the uniform result shape the SDK returns. It has a returncode set to IMConst.RESULT_OK or
 * RESULT_ERROR, a msg, data on success and an optional code on error. The WrapOK and WrapError
 * methods serialize that shape to a JSON string through JObject.FromObject. The Wrap*Object
 * methods return the Hashtable itself, so callers choose the string form for JSON text results and
 * the Hashtable form for results read by key.
 */
using System.Collections;
using dravaza.sdk.win.net;
using dravaza.sdk.win.Client;
using Newtonsoft.Json.Linq;

namespace dravaza.sdk.win.Push.Util
{
    class ResultWrap
    {
        #region 将接口返回的结果统一化
        /// <summary>
        /// OK results carry both a data key and a msg key, and msg is an empty string when none is
        /// supplied.
        /// </summary>
        public static string WrapOK(object data)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_OK);
            hash.Add("data", data);
            hash.Add("msg", "");
            return JObject.FromObject(hash).ToString();
        }

        public static string WrapOK(object data, string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_OK);
            hash.Add("data", data);
            hash.Add("msg", msg);
            return JObject.FromObject(hash).ToString();
        }

        /// <summary>
        /// Error results carry no data key, so code that reads data must check returncode first.
        /// </summary>
        public static string WrapError(string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_ERROR);
            hash.Add("msg", msg);
            return JObject.FromObject(hash).ToString();
        }

        /// <summary>
        /// Adds a separate code key next to returncode. returncode stays the generic error
        /// constant.
        /// </summary>
        public static string WrapError(string code, string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_ERROR);
            hash.Add("code", code);
            hash.Add("msg", msg);
            return JObject.FromObject(hash).ToString();
        }

        public static Hashtable WrapOKObject(object data)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_OK);
            hash.Add("data", data);
            hash.Add("msg", "");
            return hash;
        }

        public static Hashtable WrapOKObject(object data, string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_OK);
            hash.Add("data", data);
            hash.Add("msg", msg);
            return hash;
        }

        public static Hashtable WrapErrorObject(string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_ERROR);
            hash.Add("msg", msg);
            return hash;
        }

        public static Hashtable WrapErrorObject(string code, string msg)
        {
            Hashtable hash = new Hashtable();
            hash.Add("returncode", IMConst.RESULT_ERROR);
            hash.Add("code", code);
            hash.Add("msg", msg);
            return hash;
        }
        #endregion
    }
}
