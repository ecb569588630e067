/*
 * Wraps a remote AutoOCR web service. CreateService builds and probes an endpoint from the
 * connection properties, and GetSettings and PerformOCR each open their own service through it.
 * PerformOCR resolves a setting name, uploads the source file as a job, waits for it to finish,
 * and writes the returned PDF to the destination path. While it waits, DoEvents is raised between
 * short sleeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using AutoOCR.WebService.Client;
using PDFMergeHelper.Properties;

namespace PDFMergeCli
{
    public class FcPro
    {
        public bool DefaultProxy { get; set; }
        public bool BypassLocal { get; set; }
        public string Address { get; set; }
        public string Pw { get; set; }
        public string User { get; set; }

        /// <summary>
        /// Returns null instead of throwing when the endpoint is not alive or any step fails, so
        /// callers only need a null check.
        /// </summary>
        public AutoOCRService2 CreateService()
        {
            try
            {
                var ep = new AutoOCRService2Endpoint();

                ep.UseDefaultWebProxy = DefaultProxy;
                ep.BypassProxyOnLocal = BypassLocal;
                ep.Address = Address;
                ep.UserName = User;
                ep.Password = Pw;

                // Address must be set before this call; any address not starting with https gets
                // SecurityMode None.
                if (!Address.ToLower().StartsWith("https:"))
                {
                    ep.SecurityMode = BasicHttpSecurityMode.None;
                }
                if (ep.IsAlive())
                {
                    AutoOCRService2 service = new AutoOCRService2();
                    service.Endpoint = ep;
                    return service;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public string[] GetSettings()
        {
            AutoOCRService2 service = CreateService();
            if (service == null)
                return new string[] { };
            else
                return service.ReadSettingsNames();
        }

        /// <summary>
        /// Lowercases and sorts the extensions reported by the merge engine.
        /// </summary>
        public string[] GetExtensions()
        {
            List<String> exts = new List<String>();
            foreach (String ext in FileConverter.Core.PdfMerge.GetSupportedExtensions())
                exts.Add(ext.ToLower());
            exts.Sort();
            return exts.ToArray();
        }

        /// <summary>
        /// Returns an empty string on success, otherwise a message; exception messages come back
        /// with a leading space because strRet is still empty when the catch runs.
        /// </summary>
        public string PerformOCR(string srcPath, string dstPath, string setting)
        {
            string strRet = "";
            try
            {
                AutoOCRService2 service = CreateService();
                if (service == null)
                {
                    return "Failed to connect the AutoOCR service";
                }

                string[] settings = service.ReadSettingsNames();
                bool found = false;
                foreach (string s in settings)
                {
                    if (s.ToLower() == setting.ToLower())
                    {
                        found = true;
                        break;
                    }
                }

                // An unknown name falls back to the first setting the service reports, or to an
                // empty name if it reports none; a matched name keeps the caller's casing.
                if (!found)
                {
                    if (settings.Length != 0)
                    {
                        setting = settings[0];
                    }
                    else
                    {
                        setting = "";
                    }
                }

                AutoOCRService2Job job = service.CreateJobEx(srcPath, setting);

                job.Upload();
                // WaitDelegate is the callback for Wait: it raises DoEvents, then sleeps 10 ms.
                job.Wait(WaitDelegate);

                if (job.Status != AutoOCRService2JobStatus.Complete)
                {
                    strRet = Resources.ocrError + ": " + job.Status.ToString();
                    return strRet;
                }
                byte[] pdf = job.DownloadPDF();
                File.WriteAllBytes(dstPath, pdf);

            }
            catch (Exception ex)
            {
                // Reports the inner exception's message when there is one, else the outer one.
                if (ex.InnerException != null)
                {
                    strRet = strRet + " " + ex.InnerException.Message;
                }
                else
                {
                    strRet = strRet + " " + ex.Message;
                }
            }
            return strRet;
        }

        public delegate void DoEventsDelegate();
        public event DoEventsDelegate DoEvents = null;

        private void WaitDelegate(AutoOCRService2Job job)
        {
            if (DoEvents != null)
                DoEvents();
            Thread.Sleep(10);
        }

    }
}
