/*
 * Turns a trimmed title and content into a small JSON object, or into a ResultWrap error JSON when
 * either one is empty.
 */
using dravaza.sdk.win.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dravaza.sdk.win.net;
using ICSharpCode.SharpZipLib.Zip;

using dravaza.sdk.win.Push.Util;
using System;
namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 文本交流消息
    /// </summary>
    class TextMessage
    { 
        private string _title = ""; 
        private string _content = "";
        /// <summary>
        /// Both arguments are trimmed, so null throws NullReferenceException and whitespace-only
        /// text counts as empty.
        /// </summary>
        public TextMessage(string title, string content)
        { 
            this._title = title.Trim();
            this._content  = content.Trim();
        } 
     
        public string JsonStr()
        {
            if (string.IsNullOrEmpty(this._title))
            {
                 return ResultWrap.WrapError("标题不能为空");
            }
            else if (string.IsNullOrEmpty(this._content))
            {
                return ResultWrap.WrapError("正文不能为空");
            }
            else
                return   "{\"title\":"+ JsonConvert.ToString(_title)  + ",\"content\":"+ JsonConvert.ToString(_content)  + "}";
        }
      
    }
}
