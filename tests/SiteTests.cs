/*
 * Drives the one shared Site over HTTP, one job call at a time, and checks the text each job
 * answers: site lock and unlock, the status and reset pages, ini file errors, refusals at the
 * licence check, concurrent page calls, eval and docmd, and login against the users table. Each
 * test writes the ini file it needs before its page calls, because the last test's file is still
 * in place.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MercatorIshopAspx.Tests
{
    /// <summary>
    /// One site shared by all the tests, so one test at a time: each sets the ini file it needs.
    /// The ini files here are never licensed: the licence check refuses them.
    /// </summary>
    public class SiteTests : IClassFixture<Site>
    {
        /// <summary>
        /// Third line of every ini file these tests write; with it, page calls end at "Ini file is
        /// corrupted !".
        /// </summary>
        private const string Unlicensed = "0000000000000000000000000000000000000000";
        private readonly Site site;

        public SiteTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void SiteLockRedirectsEveryPageCallUntilUnlocked()
        {
            // A lock with no page or a missing page is refused, and the second answer names the
            // path it looked for under the site folder.
            Assert.Equal("HTML page not defined !", site.Call("lock", ""));
            Assert.Equal("HTML page not found !<br />" + site.Folder + "/missing.htm", site.Call("lock", "missing.htm"));
            Assert.Equal("False", site.Call("islocked"));
            try
            {
                // An empty answer means the lock took effect.
                Assert.Equal("", site.Call("lock", "locked.htm"));
                HttpResponseMessage response = site.Get("job=page");
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.EndsWith("/locked.htm", response.Headers.Location.ToString());
                Assert.Equal("True", site.Call("islocked"));
            }
            finally
            {
                // Unlocking in finally matters: the site is shared, so a lock left behind would
                // redirect the page calls of every later test.
                Assert.Equal("", site.Call("unlock"));
            }
            // Errors also come back as text in an OK response, so OK here only shows that the
            // redirect has stopped.
            Assert.Equal(HttpStatusCode.OK, site.Get("job=page").StatusCode);
            Assert.Equal("False", site.Call("islocked"));
        }

        [Fact]
        public void StatusAndResetShowThePool()
        {
            // Both pages print the same root line: the site folder with a trailing slash.
            string root = "RootDirectory = " + site.Folder + "/<br />";
            string status = site.Call("status");
            Assert.Contains("MercatorIshop for ASP .net Status</h1>", status);
            Assert.Contains(root, status);
            string reset = site.Call("reset");
            Assert.Contains("MercatorIshop for ASP .net Reset</h1>", reset);
            Assert.Contains(root, reset);
        }

        [Fact]
        public void PageCallStopsAtAMissingOrBadIniFile()
        {
            // The checks run in this order: the file exists, then its section name, then its exe
            // reference, so each ini file gets past one more check.
            site.Ini();
            Assert.Equal("Ini file not found !<br />" + site.IniPath, site.Call("page"));
            site.Ini("[Other]", "exe=MercatorIshop", Unlicensed);
            Assert.Equal("Ini file : bad format !<br />" + site.IniPath, site.Call("page"));
            site.Ini("[MercatorIshopAspx]", "exe=OtherServer", Unlicensed);
            // This answer names the exe value that was read.
            Assert.Equal("Bad reference to MercatorIshop.exe !<br />OtherServer", site.Call("page"));
        }

        [Fact]
        public void PageCallStartsTheServerAndStopsAtTheLicenceCheck()
        {
            site.Ini("[MercatorIshopAspx]", "exe=MercatorIshop", Unlicensed);
            Assert.Equal("Ini file is corrupted !", site.Call("page"));
            // additem stops at the same licence check as page.
            Assert.Equal("Ini file is corrupted !", site.Call("additem", more: "&item=1"));
            // Concurrent page calls never share or lose an instance of the pool
            string[] answers = new string[400];
            // Raising the minimum thread count lets the 16 calls start together instead of waiting
            // for the thread pool to grow.
            ThreadPool.SetMinThreads(16, 16);
            Parallel.For(0, answers.Length, new ParallelOptions { MaxDegreeOfParallelism = 16 }, n => answers[n] = site.Call("page"));
            Assert.All(answers, answer => Assert.Equal("Ini file is corrupted !", answer));
            string status = site.Call("status");
            Assert.Contains("Licence = " + Site.Licensee + "<br />", status);
            Assert.Contains("WaitForInstance (ms) = 750<br />", status);
            Assert.DoesNotContain("<tr>", status);   // each refused instance has left the pool
        }

        [Fact]
        public void EvaluateAnswersNothingPastTheLicenceCheck()
        {
            site.Ini("[MercatorIshopAspx]", "exe=MercatorIshop", Unlicensed);
            // eval answers an empty string rather than an error text; the refusal shows only as
            // the last error on the status page.
            Assert.Equal("", site.Call("eval", "m.NOM_UTIL"));
            Assert.Contains("Last error = <b>Ini file is corrupted !</b>", site.Call("status"));
            Assert.Equal("TunnelObject is null !", site.Call("docmd", "wait window 'x'"));
        }

        [Fact]
        public void LoginUserChecksTheNameAndPasswordInTheUsersTable()
        {
            site.Ini("[MercatorIshopAspx]", "exe=MercatorIshop", Unlicensed);
            Assert.Equal("Ini file is corrupted !", site.Call("page"));   // the server gives REP_DATA

            // A missing database is not created
            File.Delete(site.DataFile);
            // The SQLite error text comes back as the answer.
            Assert.Equal("Unable to open the database file", site.Call("login", "secret", "&nom=ADMIN"));
            Assert.False(File.Exists(site.DataFile));

            const string id = "{0F3A}";
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + site.DataFile))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "create table users (id char(6), nom char(10), code binary(8)); insert into users values (@id, 'ADMIN', @code)";
                command.Parameters.AddWithValue("@id", id);
                // Api.Crypt: the upper-cased password padded to 8, each character XOR the key's in turn
                command.Parameters.AddWithValue("@code", Encoding.Latin1.GetBytes("SECRET  ").Select((c, i) => (byte)(c ^ id[i % id.Length])).ToArray());
                command.ExecuteNonQuery();
            }
            // The password is accepted, so its outer spaces are dropped before padding: " secret "
            // becomes "SECRET" and then "SECRET  ", which matches the stored bytes.
            Assert.Equal("isOk", site.Call("login", " secret ", "&nom=ADMIN"));
            // "secreT1" upper-cases and pads to "SECRET1 ", which differs from the stored value in
            // its seventh character.
            Assert.Equal("Incorrect password !", site.Call("login", "secreT1", "&nom=ADMIN"));
            Assert.Equal("User not found !", site.Call("login", "secret", "&nom=GUEST"));
            // A name of a single space counts as empty.
            Assert.Equal("The name is empty !", site.Call("login", "secret", "&nom=%20"));
        }
    }
}
