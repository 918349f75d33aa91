using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace WelsaNor.Tests
{
    /// <summary>
    /// A site of the tests, deployed as the start command deploys the example (deploy.sh) and hosted in
    /// process by ASP.NET: tests/site with its farm content, the example's page, and the part's files.
    /// </summary>
    public class Site
    {
        public static readonly Site Current = new Site("farm.xml");
        /// <summary>The same site over a farm of SharePoint 2010 (build version 14).</summary>
        public static readonly Site Sp2010 = new Site("farm14.xml");

        readonly Host host;

        Site(string content)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string target = Path.Combine(Path.GetTempPath(), "valvirio-tests-" + Path.GetFileNameWithoutExtension(content));
            Process deploy = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}/deploy.sh\" \"{0}/tests/site\" \"{1}\" \"{2}\"", root, target, AppDomain.CurrentDomain.BaseDirectory)) { UseShellExecute = false });
            deploy.WaitForExit();
            File.Copy(Path.Combine(root, "example/default.aspx"), Path.Combine(target, "default.aspx"));
            string config = Path.Combine(target, "web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("farm.xml", content));
            host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", target);
        }

        /// <summary>The answer to a GET of the app-relative path with its query.</summary>
        public string Get(string pathAndQuery)
        {
            return Send(pathAndQuery, null);
        }

        /// <summary>The answer to a POST of the form fields to the path, as a browser posts a form.</summary>
        public string Post(string pathAndQuery, string form)
        {
            return Send(pathAndQuery, form);
        }

        /// <summary>The postback of a page's answer: its hidden fields, the given fields and the event target.</summary>
        public string PostBack(string pathAndQuery, string page, string target, string fields = "")
        {
            string form = "__EVENTTARGET=" + HttpUtility.UrlEncode(target) + "&__EVENTARGUMENT=";
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
                if (m.Groups[1].Value.StartsWith("__") && m.Groups[1].Value != "__EVENTTARGET" && m.Groups[1].Value != "__EVENTARGUMENT")
                    form += "&" + m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value));
            return Post(pathAndQuery, form + fields);
        }

        string Send(string pathAndQuery, string form)
        {
            int q = pathAndQuery.IndexOf('?');
            string path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
            string query = q < 0 ? "" : pathAndQuery.Substring(q + 1);
            return host.Process(path.TrimStart('/'), query, form == null ? null : Encoding.UTF8.GetBytes(form));
        }
    }

    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public string Process(string page, string query, byte[] body)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(page, query, output, body));
            return output.ToString();
        }

        /// <summary>A request of an app-relative path, GET or, with a body, a form's POST.</summary>
        class Request : SimpleWorkerRequest
        {
            readonly string path, query;
            readonly byte[] body;

            public Request(string path, string query, TextWriter output, byte[] body) : base(path, query, output)
            {
                this.path = "/" + path;
                this.query = query;
                this.body = body;
            }

            // the base takes the path after a page's first '/' for path info: the whole path is the page
            public override string GetUriPath() { return path; }

            public override string GetFilePath() { return path; }

            public override string GetPathInfo() { return ""; }

            public override string GetRawUrl() { return query == "" ? path : path + "?" + query; }

            public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }

            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }

            public override string GetKnownRequestHeader(int index)
            {
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody() { return body; }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                byte[] file = File.ReadAllBytes(filename);
                SendResponseFromMemory(file, file.Length);
            }

            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        }
    }
}
