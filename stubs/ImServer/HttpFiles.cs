// Part of the stand-in for the company's IM server: file upload /api/send/file and the download URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ImServer.Data;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        static readonly string[] Pictures = { "jpg", "jpeg", "png", "gif", "bmp" };

        // multipart: the text fields go to r.Args (and the file's Form), the file part (field userfile, or any) is stored
        // under a new id in the bucket of the `type` field. Reply data: to, filename, path, thumb_path (pictures), hashvalue.
        [Http("/api/send/file")]
        object SendFile(Req r)
        {
            var f = SaveUpload(r);
            if (f == null) return Err("no file");
            if (f.Type == "clouddisk" && CloudUpload(r, f) is JObject e) return e;
            string url = FileUrl(r, f.Id), ext = Path.GetExtension(f.Name).TrimStart('.').ToLower();
            string hash;
            using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(f.Bytes)).Replace("-", "").ToLower();
            return Ok(new JObject
            {
                ["to"] = f.To, ["filename"] = f.Name, ["path"] = url, ["thumb_path"] = Pictures.Contains(ext) ? url : "", ["hashvalue"] = hash
            });
        }

        // Parses the multipart body of r and stores its file part; null when there is none.
        StoredFile SaveUpload(Req r)
        {
            string ct = r.Ctx.Request.ContentType ?? "";
            int bi = ct.IndexOf("boundary=");
            if (bi < 0) return null;
            byte[] body = r.Bytes, sep = Encoding.UTF8.GetBytes("--" + ct.Substring(bi + 9).Trim('"'));
            StoredFile file = null;
            for (int start = IndexOf(body, sep, 0); start >= 0;)
            {
                int next = IndexOf(body, sep, start + sep.Length);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.UTF8.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int from = headEnd + 4, len = next - 2 - from;   // the part ends with CRLF before the boundary
                string name = HeadValue(head, "name"), filename = HeadValue(head, "filename");
                if (filename == null) r.Args[name ?? ""] = Encoding.UTF8.GetString(body, from, Math.Max(len, 0));
                else file = new StoredFile { Name = filename, Bytes = body.Skip(from).Take(Math.Max(len, 0)).ToArray() };
                start = next;
            }
            if (file == null) return null;
            file.Id = Guid.NewGuid().ToString("N");
            file.Form = new Dictionary<string, string>(r.Args);
            if (!string.IsNullOrEmpty(r["filename"])) file.Name = r["filename"];
            file.Owner = r.User ?? Store.FindUser(r["openid"]);
            return Store.AddFile(file);
        }

        static string HeadValue(string head, string key)
        {
            var m = System.Text.RegularExpressions.Regex.Match(head, "[; ]" + key + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        static int IndexOf(byte[] a, byte[] b, int from)
        {
            for (int i = from; i <= a.Length - b.Length; i++)
            {
                int j = 0;
                while (j < b.Length && a[i + j] == b[j]) j++;
                if (j == b.Length) return i;
            }
            return -1;
        }

        // /getfile/<id>, /upload/<id>, /upload/clouddisk/<owner>/<dir>/<id>: the bytes of the file named by the last segment
        [Http("/getfile/")]
        [Http("/upload/")]
        object GetFile(Req r)
        {
            var f = Store.FindFile(r.Path.Substring(r.Path.LastIndexOf('/') + 1));
            if (f == null) throw new FileNotFoundException("no such file " + r.Path);
            return f.Bytes;
        }
    }
}
