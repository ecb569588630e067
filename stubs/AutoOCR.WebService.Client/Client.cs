// Replacement for AutoOCR.WebService.Client, which NuGet does not serve: only the members that
// PDFMergeCli.FcPro calls. It speaks plain HTTP to the address it is given, sending the user name and
// password with each request:
//   GET alive, GET settings (one name a line), POST jobs?setting=S (the file; answers the job's id),
//   GET jobs/ID (the job's status), GET jobs/ID/pdf (the result).
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace AutoOCR.WebService.Client
{
    public enum AutoOCRService2JobStatus
    {
        Created,
        Queued,
        Processing,
        Complete,
        Failed
    }

    public class AutoOCRService2Endpoint
    {
        public bool UseDefaultWebProxy { get; set; }
        public bool BypassProxyOnLocal { get; set; }
        public string Address { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public BasicHttpSecurityMode SecurityMode { get; set; } = BasicHttpSecurityMode.Transport;

        internal WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Proxy = null;
            if (UseDefaultWebProxy)
            {
                client.Proxy = WebRequest.DefaultWebProxy;
                if (client.Proxy is WebProxy)
                    ((WebProxy)client.Proxy).BypassProxyOnLocal = BypassProxyOnLocal;
            }
            client.BaseAddress = Address.TrimEnd('/') + "/";
            client.Headers[HttpRequestHeader.Authorization] = "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
            return client;
        }

        internal string Get(string path)
        {
            using (WebClient client = CreateClient())
                return client.DownloadString(path);
        }

        /// <summary>Whether the service answers at Address</summary>
        public bool IsAlive()
        {
            try
            {
                Get("alive");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }

    public class AutoOCRService2
    {
        public AutoOCRService2Endpoint Endpoint { get; set; }

        public string[] ReadSettingsNames()
        {
            return Endpoint.Get("settings").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public AutoOCRService2Job CreateJobEx(string srcPath, string setting)
        {
            return new AutoOCRService2Job(Endpoint, srcPath, setting);
        }
    }

    public class AutoOCRService2Job
    {
        readonly AutoOCRService2Endpoint endpoint;
        readonly string srcPath;
        readonly string setting;
        string id;

        internal AutoOCRService2Job(AutoOCRService2Endpoint endpoint, string srcPath, string setting)
        {
            this.endpoint = endpoint;
            this.srcPath = srcPath;
            this.setting = setting;
        }

        public AutoOCRService2JobStatus Status { get; private set; }

        /// <summary>Sends the file to the service as a new job</summary>
        public void Upload()
        {
            using (WebClient client = endpoint.CreateClient())
                id = Encoding.UTF8.GetString(client.UploadData("jobs?setting=" + Uri.EscapeDataString(setting), File.ReadAllBytes(srcPath)));
            Status = AutoOCRService2JobStatus.Queued;
        }

        /// <summary>Polls the job's status until it is complete or failed, calling back between polls</summary>
        public void Wait(Action<AutoOCRService2Job> callback)
        {
            for (; ; )
            {
                Status = (AutoOCRService2JobStatus)Enum.Parse(typeof(AutoOCRService2JobStatus), endpoint.Get("jobs/" + id));
                if (Status == AutoOCRService2JobStatus.Complete || Status == AutoOCRService2JobStatus.Failed)
                    return;
                if (callback != null)
                    callback(this);
                Thread.Sleep(100);
            }
        }

        public byte[] DownloadPDF()
        {
            using (WebClient client = endpoint.CreateClient())
                return client.DownloadData("jobs/" + id + "/pdf");
        }
    }
}
