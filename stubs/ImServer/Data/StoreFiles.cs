// Part of the stand-in for the company's IM server: the uploaded files (kept in memory by id).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImServer.Data
{
    // One upload: its bytes and the form fields it came with (type = the bucket: CHAT, GROUP, clouddisk, ""; to = jid, group or dir)
    public class StoredFile
    {
        public string Id, Name;
        public byte[] Bytes;
        public User Owner;
        public DateTime Date = DateTime.Now;
        public Dictionary<string, string> Form;
        public string Type { get { return Form.TryGetValue("type", out var v) ? v : ""; } }
        public string To { get { return Form.TryGetValue("to", out var v) ? v : ""; } }
    }

    public partial class Store
    {
        readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();

        public StoredFile AddFile(StoredFile f)
        {
            lock (Lock) files[f.Id] = f;
            return f;
        }

        public StoredFile FindFile(string id) { lock (Lock) return id != null && files.TryGetValue(id, out var f) ? f : null; }

        // the files of one bucket (type) and target (to), oldest first
        public List<StoredFile> Files(string type, string to)
        {
            lock (Lock) return files.Values.Where(f => f.Type == type && f.To == to).OrderBy(f => f.Date).ToList();
        }
    }
}
