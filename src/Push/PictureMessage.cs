/*
 * Holds one picture message (title, content, summary and image path) and turns it into a JSON
 * string for sending. The constructor trims the input. JsonStr checks the four fields in a fixed
 * order and resolves the image through FileMgr.ParsePicture. It then returns either a ResultWrap
 * error JSON or the message object, with the image replaced by the value ParsePicture returns
 * under "data".
 */
using dravaza.sdk.win.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using dravaza.sdk.win.net;
using ICSharpCode.SharpZipLib.Zip;

using dravaza.sdk.win.Push.Util;
using dravaza.sdk.win.Client;
using System;


namespace dravaza.sdk.win.Push
{
    class PictureMessage
    {
        private string _title = "";
        private string _content = "";
        private string _summary = "";
        private string _image = "";
        /// <summary>
        /// Each argument is trimmed, so a null argument throws NullReferenceException here rather
        /// than failing a check later.
        /// </summary>
        public PictureMessage(string title, string content, string summary, string imageurl)
        {
            this._title = title.Trim();
            this._content = content.Trim();
            this._summary = summary.Trim();
            // The summary is cut to its first 140 characters after trimming. For example, a
            // 150-character summary keeps characters 0 to 139.
            if (_summary.Length > 140)
                _summary = _summary.Substring(0, 140);
            this._image = imageurl.Trim();

        } 
     
        public string JsonStr()
        {
            // The checks run in the order title, summary, content, image, so only the first empty
            // field is reported.
            if (string.IsNullOrEmpty(this._title))
            {
                return ResultWrap.WrapError("标题不能为空");
            }
            else if (string.IsNullOrEmpty(this._summary))
            {
                return ResultWrap.WrapError("摘要不能为空");
            }
            else if (string.IsNullOrEmpty(this._content))
            {
                return ResultWrap.WrapError("正文不能为空");
            }
            else if (string.IsNullOrEmpty(this._image))
            {
                return ResultWrap.WrapError("图片地址不能为空");
            }
            else {
                FileMgr fileMgr = new FileMgr(this._image);
                Hashtable picJSonobj = fileMgr.ParsePicture();
                // Any returncode other than the OK constant stops here and returns the message
                // that ParsePicture supplied.
                if (!picJSonobj["returncode"].Equals(IMConst.RESULT_OK))
                {
                    return ResultWrap.WrapError(picJSonobj["msg"].ToString());
                }
                // JsonConvert.ToString quotes and escapes each value, so quotes or newlines inside
                // the text cannot break this hand-built JSON.
                return "{\"title\":" + JsonConvert.ToString(this._title) + ",\"content\":" + JsonConvert.ToString(this._content) + ",\"summary\":" + JsonConvert.ToString(this._summary) + ",\"image\":" + JsonConvert.ToString(picJSonobj["data"].ToString()) + "}";
            }
        }
    }
}
