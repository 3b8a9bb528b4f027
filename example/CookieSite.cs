/*
 * Runs a small cookie site inside this process, with a browser that keeps cookies between
 * requests. CookieHost.Create copies the running program's assemblies into a new temporary site,
 * starts an ASP.NET application domain on it and returns a proxy to a CookieHost living there.
 * Browser.Get sends its stored cookies as one Cookie header to CookieHost.Process. Process wraps
 * the query in a CookieRequest and an HttpContext, sets HttpContext.Current while CookieHandler
 * runs, and returns the page text with every Set-Cookie header that was sent. Get then applies
 * those headers to its jar, so each call sees what earlier calls stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using FENRODOR.XF.Core.Utility;

namespace Example
{
    /// <summary>
    /// 示例网站：在本进程内的 ASP.NET 宿主里处理 cookie.axd?action=set|get|delete&amp;name=..&amp;value=..，
    /// 由 CookieHelper 读写 Cookie；浏览器一侧由 Browser 保存 Set-Cookie 并在下次请求时带上 Cookie。
    /// </summary>
    public sealed class CookieHandler : IHttpHandler
    {
        /// <summary>
        /// The handler keeps no fields, so reuse is harmless; CookieHost.Process creates a new one
        /// for each request anyway.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            string name = context.Request.QueryString["name"];
            // Any action other than set or delete, including get or a missing action, changes
            // nothing and only writes back the current value.
            switch (context.Request.QueryString["action"])
            {
                case "set":
                    CookieHelper.SetCookie(name, context.Request.QueryString["value"]);
                    break;
                case "delete":
                    CookieHelper.DeleteCookie(name);
                    break;
            }
            // Runs for every action, after any set or delete step, and whatever GetCookie returns
            // is the whole page body.
            context.Response.Write(CookieHelper.GetCookie(name));
        }
    }

    /// <summary>
    /// 请求：带上浏览器的 Cookie 头，收集响应的 Set-Cookie 头。
    /// </summary>
    public sealed class CookieRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// The Cookie header as the browser builds it: name=value pairs joined by "; ", or an empty
        /// string when its jar is empty.
        /// </summary>
        private readonly string cookieHeader;

        /// <summary>
        /// The page is always cookie.axd; query is the raw query string without "?", and output
        /// receives the response body.
        /// </summary>
        public CookieRequest(string query, string cookieHeader, TextWriter output) : base("cookie.axd", query, output)
        {
            this.cookieHeader = cookieHeader;
        }

        /// <summary>
        /// Filled while response headers are sent, one entry per Set-Cookie header in the order
        /// sent; CookieHost.Process reads it after the flush.
        /// </summary>
        public List<string> SetCookies { get; } = new List<string>();

        public override string GetKnownRequestHeader(int index)
        {
            // HeaderCookie is the known-header index for Cookie, so the runtime sees exactly the
            // string the browser supplied; every other known header keeps the base behaviour.
            return index == HeaderCookie ? cookieHeader : base.GetKnownRequestHeader(index);
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Set-Cookie is one of the known response headers, so forwarding known headers by name
            // is what lets the next method see it.
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Every other header is dropped; Set-Cookie is matched without regard to case.
            if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                SetCookies.Add(value);
            }
        }
    }

    /// <summary>
    /// 宿主：运行在 ASP.NET 应用程序域里。
    /// </summary>
    public sealed class CookieHost : MarshalByRefObject
    {
        public static CookieHost Create()
        {
            // The ASP.NET application domain loads its assemblies from the site's bin folder.
            string site = Path.Combine(Path.GetTempPath(), "cookie-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // Copies each .dll and .exe from the running program's folder so the new domain can
            // load CookieHost and what it uses; the suffix test is case-sensitive, so a name
            // ending in .DLL is skipped.
            foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            {
                File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)));
            }
            // The whole folder is removed when the process exits; each Create makes its own folder
            // named by a new GUID, so two calls never share one.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(site, true);
            // CookieHost derives from MarshalByRefObject, so this is a proxy: Process runs inside
            // the ASP.NET domain and its results cross back by value.
            return (CookieHost)ApplicationHost.CreateApplicationHost(typeof(CookieHost), "/", site);
        }

        public string Process(string query, string cookieHeader, out string[] setCookies)
        {
            using (var output = new StringWriter())
            {
                var request = new CookieRequest(query, cookieHeader, output);
                var context = new HttpContext(request);
                // Set for the handler's run and cleared in the finally block even if the handler
                // throws; the exception then leaves Process.
                HttpContext.Current = context;
                try
                {
                    new CookieHandler().ProcessRequest(context);
                    // Flushing sends the headers, which is when CookieRequest records the
                    // Set-Cookie values; reading SetCookies before this would find none.
                    context.Response.Flush();
                }
                finally
                {
                    HttpContext.Current = null;
                }
                setCookies = request.SetCookies.ToArray();
                return output.ToString();
            }
        }
    }

    /// <summary>
    /// 浏览器：保存 Cookie，过期的 Set-Cookie 删除它。
    /// </summary>
    public sealed class Browser
    {
        private readonly CookieHost host;
        /// <summary>
        /// Maps cookie name to value only; names compare case-sensitively, and path, domain and
        /// other attributes are not kept.
        /// </summary>
        private readonly Dictionary<string, string> jar = new Dictionary<string, string>();

        public Browser(CookieHost host)
        {
            this.host = host;
        }

        public string Get(string query)
        {
            // All stored cookies go out as one header, e.g. a jar holding user=zhangsan sends
            // "user=zhangsan".
            string page = host.Process(query, string.Join("; ", jar.Select(c => c.Key + "=" + c.Value)), out string[] setCookies);
            foreach (string setCookie in setCookies)
            {
                string[] parts = setCookie.Split(';');
                // The first ;-separated part is name=value; splitting at the first = only keeps
                // any = in the value, e.g. "a=b=c" gives name a and value "b=c".
                string[] pair = parts[0].Split(new[] { '=' }, 2);
                string expires = parts.Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("expires=", StringComparison.OrdinalIgnoreCase));
                // An expires date in the past removes the cookie, which is how a delete reaches
                // the jar; a future or absent date stores the value, replacing any old one. A date
                // that DateTime.Parse cannot read throws out of Get.
                if (expires != null && DateTime.Parse(expires.Substring(8)) < DateTime.Now)
                {
                    jar.Remove(pair[0].Trim());
                }
                else
                {
                    // A pair with no = stores an empty value.
                    jar[pair[0].Trim()] = pair.Length > 1 ? pair[1] : string.Empty;
                }
            }
            return page;
        }
    }
}
