// Stand-in AutoOCR server: offers the setting names given at its start and takes each uploaded file
// as a job under one of them. It does no recognition: a PDF comes back as it was sent; anything else,
// or a setting it does not offer, fails the job.
// Start: AutoOCRServer.exe PORT SETTING [SETTING ...]   (listens on 127.0.0.1)
// It answers the requests of stubs/AutoOCR.WebService.Client.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AutoOCRServer
{
    public class Program
    {
        class Job
        {
            internal volatile string Status = "Queued";
            internal byte[] Pdf;
        }

        public static void Main(string[] args)
        {
            string[] settings = new string[args.Length - 1];
            Array.Copy(args, 1, settings, 0, settings.Length);
            Start(int.Parse(args[0]), settings);
            Console.WriteLine("AutoOCR stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving on 127.0.0.1:port; stop it with the listener's Stop</summary>
        public static HttpListener Start(int port, string[] settings)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Answer(ctx, settings, jobs); }
                    catch (Exception) { ctx.Response.StatusCode = 500; }
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext ctx, string[] settings, ConcurrentDictionary<string, Job> jobs)
        {
            string[] path = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body = null;
            Job job = null;
            if (path[0] == "alive")
                body = Encoding.UTF8.GetBytes("OK");
            else if (path[0] == "settings")
                body = Encoding.UTF8.GetBytes(string.Join("\n", settings));
            else if (path[0] == "jobs" && path.Length == 1 && ctx.Request.HttpMethod == "POST")
            {
                MemoryStream upload = new MemoryStream();
                ctx.Request.InputStream.CopyTo(upload);
                string id = Guid.NewGuid().ToString("N");
                job = jobs[id] = new Job();
                body = Encoding.UTF8.GetBytes(id);
                bool offered = Array.IndexOf(settings, ctx.Request.QueryString["setting"]) >= 0;
                ThreadPool.QueueUserWorkItem(_ => Process(job, upload.ToArray(), offered));
            }
            else if (path[0] == "jobs" && jobs.TryGetValue(path[1], out job))
                body = path.Length == 2 ? Encoding.UTF8.GetBytes(job.Status) : job.Pdf;
            if (body == null)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        static void Process(Job job, byte[] upload, bool offered)
        {
            job.Status = "Processing";
            Thread.Sleep(300);
            if (offered && upload.Length > 4 && Encoding.ASCII.GetString(upload, 0, 5) == "%PDF-")
            {
                job.Pdf = upload;
                job.Status = "Complete";
            }
            else
                job.Status = "Failed";
        }
    }
}
