using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace MercatorIshopAspx.Tests
{
    /// <summary>
    /// A site made of example/bin/ and the pages of tests/site/, served by example/serve on a free port,
    /// and called over HTTP as a browser would. The stand-in server reads NOM_UTIL, REP_DATA and M_VERSION.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public const string Licensee = "Test shop";
        public readonly string Folder = Directory.CreateTempSubdirectory("site").FullName;
        public string DataFile => Path.Combine(Folder, "shop.db");
        private string IniFile => Path.Combine(Folder, "bin", "MercatorIshopAspx.ini");
        /// <summary>
        /// The ini file's path as the library names it
        /// </summary>
        public string IniPath => Folder + "/bin\\MercatorIshopAspx.ini";
        private readonly Process serve;
        // No session cookie: ASP.NET runs the requests of one session one at a time
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public Site()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "example", "serve"))) root = Path.GetDirectoryName(root);
            Directory.CreateDirectory(Path.Combine(Folder, "bin"));
            foreach (string dll in Directory.GetFiles(Path.Combine(root, "example", "bin"), "*.dll"))
                File.Copy(dll, Path.Combine(Folder, "bin", Path.GetFileName(dll)));
            foreach (string page in Directory.GetFiles(Path.Combine(root, "tests", "site")))
                File.Copy(page, Path.Combine(Folder, Path.GetFileName(page)));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "example", "serve"), $"{port} {Folder}");
            start.Environment["NOM_UTIL"] = Licensee;
            start.Environment["REP_DATA"] = DataFile;
            start.Environment["M_VERSION"] = "7.30";
            start.Environment["MONO_THREADS_PER_CPU"] = "50";   // serves many requests at once, as a busy site does
            serve = Process.Start(start);

            // The first request compiles the page
            for (DateTime end = DateTime.Now.AddMinutes(2); ; Thread.Sleep(500))
            {
                try
                {
                    if (Get("job=islocked").StatusCode == HttpStatusCode.OK) return;
                }
                catch (HttpRequestException)
                {
                }
                if (DateTime.Now > end || serve.HasExited) throw new TimeoutException("example/serve does not answer");
            }
        }

        public HttpResponseMessage Get(string query)
        {
            return http.GetAsync("t.aspx?" + query).Result;
        }

        /// <summary>
        /// What the library answers for the job, with a as its argument
        /// </summary>
        public string Call(string job, string a = "", string more = "")
        {
            HttpResponseMessage response = Get($"job={job}&a={Uri.EscapeDataString(a)}{more}");
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result.Trim();
        }

        /// <summary>
        /// Writes bin/MercatorIshopAspx.ini with these lines, or deletes it when there are none
        /// </summary>
        public void Ini(params string[] lines)
        {
            File.Delete(IniFile);
            if (lines.Length > 0) File.WriteAllLines(IniFile, lines);
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public void Dispose()
        {
            kill(serve.Id, 15);   // SIGTERM: example/serve ends both servers
            serve.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
