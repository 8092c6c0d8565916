/*
 * Downloads a file described by a Hashtable and reports progress, failure and completion to the
 * session's FileMananger. Url and LocalPath must be set before Exec, which creates the download
 * and wires both events; Cancel relies on that download existing.
 */
using dravaza.sdk.win.Client;
using dravaza.sdk.win.net;
using dravaza.sdk.win.util;
using System.Collections;
using System.ComponentModel;
using System.Net;

namespace dravaza.sdk.win.Manager
{
    public class OfflineFile
    {
        Hashtable _fileBean = null;
        private  DownloadWebFile downFile = null;
        IMSession session = IMSession.Instance();
        public OfflineFile(Hashtable fileBean)
        {
            _fileBean = fileBean;
            // The name is copied once from the bean's FileName entry; later changes to the
            // Hashtable don't update it.
            FileName = Util.ObjectToString(fileBean["FileName"]);
        }
        public string LocalPath { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }

        public void Exec()
        {
            //下载文件
            string url = Util.ParseRequestUrl(Url);
            downFile = new DownloadWebFile(url, LocalPath);
            downFile.DownloadFileCompleted += this.DownFile_DownloadFileCompleted;
            downFile.DownloadProgressChanged += this.DownFile_DownloadProgressChanged; 
            downFile.DownloadFileAsync();
        }

        private void DownFile_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Each progress tick forwards this instance with null args, so listeners must read
            // state from the OfflineFile itself.
            session.FileMananger.OnReceiveProgress(this, null);
        }

        private void DownFile_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download is skipped because Cancel already reported OnReceiveFail, so
            // failure is not reported twice.
            if (e.Cancelled) return; //Cancel已报告失败
            if (e.Error != null) session.FileMananger.OnReceiveFail(this, null);
            else session.FileMananger.OnReceiveFinish(this, null);
        }

        public void Cancel()
        {
            downFile.Abort();
            session.FileMananger.OnReceiveFail(this, null);


        }

    }
}
