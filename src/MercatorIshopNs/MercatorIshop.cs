/*
 * Forwards ASP.NET page requests to a pool of COM automation objects, whose ProgID prefix is read
 * from an INI file in the bin folder. Page methods go through Call. Evaluation and command helpers
 * go through Nothing and CallToTunnel. Both paths end in CallToObject, which picks or creates a
 * pooled instance, writes a per-call INI file describing the request and its cookies, invokes the
 * named method with that file's path, deletes the file and copies any returned cookie into the
 * response. The wait time, cache folder, licence name, data location, version and cookie name are
 * static fields shared by all requests, refreshed only when a new instance is created. _Lock makes
 * every later call redirect until _Unlock; the login and report helpers combine instance
 * evaluations with direct SQL through Api.
 */
using MercatorApi;
using MercatorIshopPoolNs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Data.SqlTypes;
using System.Web;
namespace MercatorIshopNs
{
    /// <summary>
    /// Interface class for MercatorIshop
    /// </summary>
    public static class MercatorIshop
    {
        /// <summary>
        /// Gets the current path of bin directory
        /// </summary>
        /// <returns>Path of bin directory (addbs)</returns>
        public static string MapPath
        {
            // Returns the root path computed once by _GetMapPath when the static fields are
            // initialized; it is not recomputed per request.
            get { return _MapPath; }
        }

        /// <summary>
        /// Maps the site root with Server.MapPath("/") and falls back to the current request's
        /// folder when that throws. Both branches read HttpContext.Current, so the class must first
        /// be touched inside a request. Api.AddBS adds the trailing separator, so callers append
        /// names such as "bin\..." directly.
        /// </summary>
        private static string _GetMapPath()
        {
            try
            {
                return Api.AddBS(System.Web.HttpContext.Current.Server.MapPath("/"));
            }
            catch
            {
                return Api.AddBS(System.Web.HttpContext.Current.Server.MapPath("."));
            }
            
        }
        /// <summary>
        /// Name prefix of the COM server. Each call reloads it from the INI file, or resets it to
        /// this default on the two hard-coded machine names. It must contain MERCATORISHOP in any
        /// case.
        /// </summary>
        private static string MercatorIshopExe = "MercatorIshop"; 
        /// <summary>
        /// Folder for the per-call INI files. A new instance replaces it with its REP_CACHE
        /// setting, with a trailing backslash.
        /// </summary>
        private static string IniDirectory = @"C:\foxcache\Ishop";
        /// <summary>
        /// Milliseconds passed to getNextInstance. A new instance refreshes it, also defaulting to
        /// 750 when its variable is not character data.
        /// </summary>
        private static int WaitForInstance = 750;
        /// <summary>
        /// "?" until the first instance is created. The trimmed value feeds the INI checksum test.
        /// </summary>
        private static string Licence = "?";
        /// <summary>
        /// "?" marks that no instance has loaded it yet; LoginUser uses this sentinel to trigger
        /// instance creation.
        /// </summary>
        private static string RepData = "?";
        /// <summary>
        /// Message of the last failed tunnel request, cleared and set only by CallToTunnel and
        /// shown by _Status.
        /// </summary>
        private static string LastError = "";
        /// <summary>
        /// Version times 100, e.g. "7.3" becomes 730. It stays 0 until an instance is created, so
        /// the version-gated helpers refuse on a fresh pool.
        /// </summary>
        private static int MVersion = 0;

        /// <summary>
        /// When true, CallToObject redirects to HtmlWhenLocked before reading the INI file or
        /// touching any instance.
        /// </summary>
        private static bool Locked = false;
        private static string HtmlWhenLocked = "";
        /// <summary>
        /// Replaced by the instance's cookie_id property whenever a new instance is created;
        /// compared ignoring case.
        /// </summary>
        private static string CookieName = "id";

        /// <summary>
        /// Static fields initialize in textual order on first use of the class, so this runs after
        /// the defaults above.
        /// </summary>
        private static string _MapPath = _GetMapPath();
        /// <summary>
        /// Pool shared by every request; entries are reached by instance number through its
        /// indexer.
        /// </summary>
        private static IshopInstances Instances = new IshopInstances();
        /// <summary>
        /// Counter that varies each per-call INI file name; it wraps from 9999 to 0.
        /// </summary>
        private static int i_ident = 0;

        /// <summary>
        /// Runs a page method and returns the text. Error messages come back as the same string
        /// type as page content, so callers receive them as the page body.
        /// </summary>
        private static string Call(string MethodName, string Params)
        {
            return CallToObject(MethodName, Params, false).ToString();
        }

        /// <summary>
        /// CallToObject returns a string only when something failed before the tunnel could be
        /// returned. Such a string is stored in LastError and mapped to null. On success the
        /// instance is still marked busy, and the caller must clear isIshopBusy after using the
        /// tunnel.
        /// </summary>
        private static TunnelIshop CallToTunnel(string MethodName, string Params)
        {
            // Cleared first, so LastError only ever describes the most recent tunnel request.
            LastError = "";
            object retval = CallToObject(MethodName, Params, true);
            if (retval is string)
            {
                LastError = retval.ToString();
                return null;
            }
            else
                return (TunnelIshop)retval;
        }

        /// <summary>
        /// Returns one of three things: the invoked method's result as text, an error message
        /// string, or, with ReturnTunnel, the instance's TunnelObject. Steps run in a fixed order:
        /// lock check, INI validation, type lookup, instance choice or creation, per-call INI file,
        /// invocation, file cleanup, cookie copy. Each error return after an instance is chosen
        /// either clears isIshopBusy or removes the entry, so the instance is not left reserved.
        /// </summary>
        private static object CallToObject(string MethodName, string Params, bool ReturnTunnel)
        {
            //Request
            if (Locked)
            {
                // Redirect with endResponse true ends the request here, so a locked application
                // never reaches the pool.
                System.Web.HttpContext.Current.Response.Clear();
                System.Web.HttpContext.Current.Response.Redirect(HtmlWhenLocked, true);
            }
            HttpRequest Request = System.Web.HttpContext.Current.Request;

            //Lecture du fichier Ini
            string _IniFile = "";
            // _IniFile stays empty on the two machine names below, which later skips the checksum
            // test for new instances.
            string _CheckSum = "";
            // On these two machine names no INI file is read and the default server name is used.
            if (Environment.MachineName.ToUpper() == "DEVHOST1.EXAMPLE" || Environment.MachineName.ToUpper() == "DEVHOST2.EXAMPLE")
            {
                MercatorIshopExe = "MercatorIshop"; 
            }
            else
            {
                // The file must sit in bin under the root and start with the exact header line.
                // Line two holds the server name and line three the checksum. A missing file or
                // wrong header returns a message before any instance is used.
                _IniFile = MapPath + @"bin\MercatorIshopAspx.ini";
                if (!File.Exists(_IniFile))
                    return "Ini file not found !<br />" + _IniFile;

                StreamReader _IniFilex = new StreamReader(_IniFile);
                if (_IniFilex.ReadLine() != "[MercatorIshopAspx]")
                {
                    _IniFilex.Close();
                    return "Ini file : bad format !<br />" + _IniFile;
                }

                string l1 = _IniFilex.ReadLine();
                _CheckSum = _IniFilex.ReadLine();
                _IniFilex.Close();
                // Appending "=" gives the extraction a closing delimiter, so a line like
                // "Exe=MercatorIshopX" yields "MercatorIshopX".
                MercatorIshopExe = Api.StrExtract(l1.Trim()+"=", "=", "=");
                // Any name not containing MERCATORISHOP (case ignored) is rejected before the
                // ProgID lookup.
                if (MercatorIshopExe.ToUpper().IndexOf("MERCATORISHOP") == -1)
                {
                    return "Bad reference to MercatorIshop.exe !<br />" + MercatorIshopExe;
                }
            }

            //Récupération classe
            Type S;
            try
            {
                // GetTypeFromProgID returns null instead of throwing for an unregistered ProgID;
                // that null then fails in Activator.CreateInstance below. NotImplementedException
                // switches to an assembly-qualified type lookup; other exceptions return a
                // message.
                S = Type.GetTypeFromProgID(MercatorIshopExe + ".MercatorIshop");
            }
            catch (NotImplementedException)
            {
                S = Type.GetType(MercatorIshopExe + ".MercatorIshop, " + MercatorIshopExe);
            }
            catch (Exception ee)
            {
                return "ProgID " + MercatorIshopExe + ".MercatorIshop not found !<br />" + ee.Message;
            }

            //Choix de l'instance
            int i = Instances.getNextInstance(WaitForInstance);
            // getNextInstance waits up to WaitForInstance milliseconds; -9 means no existing
            // instance became available, so a new one is built.
            if (i == -9) //pas d'instance disponible
            {
                //Création d'une instance
                i = System.Threading.Interlocked.Increment(ref Instances.LastInstanceNum);
                // The number comes from an atomic increment, so concurrent creators get distinct
                // numbers. Marking the entry busy right after adding it keeps it reserved for this
                // request while it is built.
                try
                {
                    Instances.Add(new MercatorIshopPoolNs.IshopInstance(i, MercatorIshopExe));
                    Instances[i].isIshopBusy = true;
                }
                catch (Exception ee)
                {
                    // Clearing the flag is itself guarded, because this failure can mean the entry
                    // was never added and the indexer may throw.
                    try
                    {
                        Instances[i].isIshopBusy = false;
                    }
                    catch { }
                    return "Error when adding instance #" + i + " to collection." + "<br />" + ee.Message;
                }

                try
                {
                    // Starts the COM server for this entry; a null type from the lookup also fails
                    // here with its own message.
                    Instances[i].Ishop = Activator.CreateInstance(S);
                }
                catch (Exception ee)
                {
                    try
                    {
                        Instances[i].isIshopBusy = false;
                    }
                    catch { }
                    return "Error in CreateInstance of " + MercatorIshopExe + ".MercatorIshop !" + "<br />" + ee.Message;
                }

                try
                {
                    // Creation time is shown in the _Status table; a failure here is treated as
                    // the instance not existing.
                    Instances[i].Created = DateTime.Now;
                }
                catch (Exception ee)
                {
                    try
                    {
                        Instances[i].isIshopBusy = false;
                    }
                    catch { }
                    return "Instance doesn't exist !<br />" + ee.Message;
                }

                try
                {
                    // The tunnel property is wrapped so later code can evaluate expressions inside
                    // this instance, and its process ID is kept for _Status. _init_asp receives a
                    // 1-based label, e.g. number 3 becomes "ASP.net instance #4"; its failure is
                    // ignored.
                    Object tunnel = S.InvokeMember("tunnel", System.Reflection.BindingFlags.GetProperty, null, Instances[i].Ishop, null);
                    Instances[i].TunnelObject = new TunnelIshop(tunnel);
                    Instances[i].TunnelObject.Instance = i;
                    Instances[i].ProcessId = Instances[i].TunnelObject.EvalInt("_vfp.ProcessID");
                    Object[] initparams = new Object[1] { "ASP.net instance #" + (i + 1) + " started from " + Request.Url };
                    try
                    {
                        S.InvokeMember("_init_asp", System.Reflection.BindingFlags.InvokeMethod, null, Instances[i].Ishop, initparams);
                    }
                    catch { }
                }
                catch (Exception ee)
                {
                    // A tunnel failure removes the entry from the pool rather than just clearing
                    // busy, since it has no usable tunnel.
                    _ReleaseInstance(i);
                    return "Error when creating the tunnel for " + MercatorIshopExe + ".MercatorIshop !<br />" + ee.Message;
                }

                // Settings are read from each new instance and shared by all later requests. A
                // non-character WAIT_INSTA gives 750 ms, and an empty or missing REP_CACHE gives
                // the default cache folder. An M_VERSION of "7.3" gives 730.
                WaitForInstance = Instances[i].TunnelObject.EvalInt("iif(type('m.WAIT_INSTA')<>'C',750,val(m.WAIT_INSTA))");
                IniDirectory = Instances[i].TunnelObject.EvalString("addbs(iif((type('m.REP_CACHE')='C') and !empty(m.REP_CACHE),m.REP_CACHE,'c:\\foxcache\\ishop'))");
                Licence = Instances[i].TunnelObject.EvalString("m.NOM_UTIL");
                RepData = Instances[i].TunnelObject.EvalString("m.REP_DATA");
                MVersion = Instances[i].TunnelObject.EvalInt("val(m.M_VERSION)*100");
                // Applies only when the INI file was read: its third line must equal Api.Xsha1 of
                // the header, the trimmed licence name and "|". A mismatch removes the new
                // instance.
                if (_IniFile != "" && Api.Xsha1("[MercatorIshopAspx]" + Licence.Trim() + "|") != _CheckSum)
                {
                    _ReleaseInstance(i);
                    return "Ini file is corrupted !";
                }

                // This name is used both to find a cookie already set on the response and to write
                // the cookie returned by the instance.
                CookieName = S.InvokeMember("cookie_id", System.Reflection.BindingFlags.GetProperty, null, Instances[i].Ishop, null).ToString();
            }

            //Search for the cookie in the response
            string cookie_orig = null;
            
            // A cookie with the same name already added to this response (compared ignoring case)
            // is found here; its value is passed to the instance inside <already_forced_cookie>
            // tags.
            if (HttpContext.Current.Response.Cookies.Count > 0)
            {
                for (int incookies = 0; incookies < HttpContext.Current.Response.Cookies.Count; incookies++)
                {
                    if (HttpContext.Current.Response.Cookies[incookies].Name.ToUpper() == CookieName.ToUpper())
                    {
                        cookie_orig = HttpContext.Current.Response.Cookies[incookies].Value;
                        break;
                    }
                }
            }

            //Creating the INI file
            i_ident++;
            // Wraps after 9999 so the four-digit padding below always fits.
            if (i_ident > 9999) i_ident = 0;
            // Example: instance 3 with counter 42 gives a name ending in "30042.ini" after the
            // lower-cased Api.Ident part. The instance number and Ident part also vary the name.
            _IniFile = IniDirectory + MercatorIshopExe + "Aspx_" + Api.Ident().ToLower() + i + i_ident.ToString().PadLeft(4, '0') + ".ini";
            // The "#" lines only describe the call. The sections that follow carry the query
            // string, server variables and cookies.
            string IniFileContent = "# This file is generated by MercatorIshop for ASP .net" + "\r\n";
            IniFileContent += "# It simulates the content of the INI files produced by FoxIsapi.dll" + "\r\n";
            IniFileContent += "#" + "\r\n";
            IniFileContent += "ASP.net instance #" + (i + 1) + " called from " + Request.Url + "\r\n";
            IniFileContent += "#" + "\r\n";

            IniFileContent += "[FOXISAPI]" + "\r\n";
            // Params is written as one raw line. Nothing turns CR and LF into spaces before
            // expressions reach here, so the entry stays on one line.
            IniFileContent += "Query String=" + Params + "\r\n";
            IniFileContent += "Server Port=" + Request.ServerVariables["SERVER_PORT"] + "\r\n";
            IniFileContent += "Server Name=" + Request.ServerVariables["SERVER_NAME"] + "\r\n";
            IniFileContent += "Remote Host=" + Request.ServerVariables["REMOTE_HOST"] + "\r\n";
            IniFileContent += "Remote Address=" + Request.ServerVariables["REMOTE_ADDR"] + "\r\n";

            IniFileContent += "[ALL_HTTP]" + "\r\n";
            // All request cookies are joined on one HTTP_COOKIE line as "name=value; ", keeping
            // the trailing separator, e.g. "id=ab12; lang=F; ".
            IniFileContent += "HTTP_COOKIE=";
            //Fill the cookie in the IniFile
            for (int incookies = 0; incookies < Request.Cookies.Count; incookies++)
            {
                IniFileContent += Request.Cookies[incookies].Name + "=" + Request.Cookies[incookies].Value + "; ";
            }
            IniFileContent += "\r\n";
            IniFileContent += "#" + "\r\n";
            // A second pass lists each cookie with its domain as "#domain/name=value" comment
            // lines.
            for (int incookies = 0; incookies < Request.Cookies.Count; incookies++)
            {
                IniFileContent += "#" + Request.Cookies[incookies].Domain + "/" + Request.Cookies[incookies].Name + "=" + Request.Cookies[incookies].Value + "\r\n";
            }
            if (cookie_orig != null) IniFileContent += "\r\n" + "<already_forced_cookie>" + cookie_orig + "</already_forced_cookie> " + "\r\n";

            //Creation du fichier INI
            try
            {
                // A write exception or a missing file both free the instance and return a message,
                // since the invoked method needs the file's path.
                Api.StrToFile(IniFileContent, _IniFile);
            }
            catch (Exception ee)
            {
                Instances[i].isIshopBusy = false;
                return "Error creating INI file : " + ee.Message;
            }
            if (!File.Exists(_IniFile))
            {
                Instances[i].isIshopBusy = false;
                return "Error INI file not created !";
            }

            // Arguments passed to the invoked method: raw query string, INI file path and 0.
            Object[] _params = new Object[3] { Params, _IniFile, 0 };

            // Hit statistics are updated before invoking, so failed calls are counted too.
            Instances[i].LastHit = DateTime.Now;
            Instances[i].Hits += 1;
            Object retval = "";
            try
            {
                //Appel de la méthode
                retval = S.InvokeMember(MethodName, System.Reflection.BindingFlags.InvokeMethod, null, Instances[i].Ishop, _params);
            }
            catch (Exception ee)
            {
                // On failure the message goes to the instance's _log method if that call works,
                // the instance is removed from the pool, and the same message is returned as the
                // page text.
                Object[] _params2 = new Object[1] { "ASP.net error calling method \"" + MethodName + "\" : " + ee.Message };
                try
                {
                    S.InvokeMember("_log", System.Reflection.BindingFlags.InvokeMethod, null, Instances[i].Ishop, _params2);
                }
                catch { }
                _ReleaseInstance(i);
                return _params2[0].ToString();
            }

            try
            {
                // The per-call INI file is deleted after a successful call; delete errors are
                // ignored.
                File.Delete(_IniFile);
            }
            catch
            {
 
            }

            //Set the cookie value (got in MercatorIshops class)
            string _cookie = "";
            try
            {
                // Any exception while reading the cookie leaves it empty, so no cookie is written.
                _cookie = S.InvokeMember("cookie_for_aspx_getset", System.Reflection.BindingFlags.InvokeMethod, null, Instances[i].Ishop, null).ToString();
            }
            catch { }

            // Example: a returned value "ab12" becomes a cookie named CookieName with value
            // "ab12", expiring 31 days from now.
            if (_cookie != "")
            {
                HttpCookie cookie = new HttpCookie(CookieName);
                cookie.Value = _cookie;
                cookie.Expires = DateTime.Now.AddDays(31);
                HttpContext.Current.Response.Cookies.Add(cookie);
            }

            // With ReturnTunnel the instance stays busy. The _Eval methods and _DoCmd clear the
            // flag through TunnelObject.Instance once they are done.
            if (ReturnTunnel)
                return Instances[i].TunnelObject;
            else
            {
                Instances[i].isIshopBusy = false;
                return retval.ToString();
            }
        }

        /// <summary>
        /// Removes the entry from the pool. A null entry returns early, and any exception, such as
        /// from an unknown number, is swallowed so releasing never fails the request.
        /// </summary>
        private static void _ReleaseInstance(int i)
        {
            try
            {
                if (Instances[i] == null) return;
                Instances.Remove(Instances[i]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lock application
        /// </summary>
        /// <param name="htm">HTML file to open when locked</param>
        public static string _Lock(string htm)
        {
            return _Lock(htm, false);
        }

        /// <summary>
        /// Lock application
        /// </summary>
        /// <param name="htm">HTML file to open when locked</param>
        /// <param name="withStatus">Add status to return value (HTML format)</param>
        public static string _Lock(string htm, bool withStatus)
        {
            bool ex;
            // A null or empty page name is rejected before the file system is touched.
            if (htm == null || htm == "")
                return "HTML page not defined !";
            try 
	        {	        
		        // The URL-style path is checked as a file under the root, e.g. "maint/closed.htm"
		        // checks MapPath + "maint\closed.htm". The redirect later uses htm unchanged.
		        ex = File.Exists(MapPath + htm.Replace("/", "\\"));
	        }
	        catch (Exception ee)
	        {
                // A path exception is returned as the message, and the application stays unlocked.
                return ee.Message;
	        }
            if (!ex)
                return "HTML page not found !<br />" + MapPath + htm.Replace("/", "\\");
            
            // Because these fields are static, the lock applies to every later call in the
            // application, not just this request.
            HtmlWhenLocked = htm;
            Locked = true;
            // withStatus returns the _Status HTML, which now shows Locked as yes and the page
            // link.
            if (withStatus) return _Status();
            return "";
        }

        /// <summary>
        /// Unlock application
        /// </summary>
        public static string _Unlock()
        {
            return _Unlock(false);
        }

        /// <summary>
        /// Unlock application
        /// </summary>
        /// <param name="withStatus">Add status to return value (HTML format)</param>
        public static string _Unlock(bool withStatus)
        {
            // Unlocking also clears the page, so _Status shows an empty link afterwards.
            HtmlWhenLocked = "";
            Locked = false;
            if (withStatus) return _Status();
            return "";
        }

        /// <summary>
        /// Check if application is locked
        /// </summary>
        /// <returns>True or false</returns>
        public static bool _IsLocked()
        {
            // Reads the static flag that CallToObject checks before every call.
            return Locked;
        }

        /// <summary>
        /// Release all instances
        /// </summary>
        public static string _Reset()
        {
            // Empties the pool, so the next call creates a fresh instance and reloads the shared
            // settings. Unlike Reset(), this never calls the instance's reset method.
            Instances.Clear();
            return _Status("Reset");
        }

        /// <summary>
        /// Get status of instances
        /// </summary>
        public static string _Status()
        {
            return _Status("Status");
        }

        /// <summary>
        /// Builds an HTML report of the shared settings plus one table row per pooled instance.
        /// LastError appears only when non-empty. Instance numbers are shown 1-based, matching the
        /// "#" labels sent to instances.
        /// </summary>
        private static string _Status(string titre)
        {
            string S = "\r\n\r\n";
            S += "<h1 style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 15px; font-weight: bold;\">MercatorIshop for ASP .net " + titre + "</h1><span style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px;\">" + DateTime.Now.ToString() + "</span>\r\n";
            S += "<p><span style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px;\">MercatorIshopExe = " + MercatorIshopExe + "<br />\r\n";
            S += "Licence = " + Licence + "<br />\r\n";
            S += "IniDirectory = " + IniDirectory + "<br />\r\n";
            S += "WaitForInstance (ms) = " + WaitForInstance + "<br />\r\n";
            S += "RootDirectory = " + MapPath + "<br />\r\n";
            S += "Locked = " + Api.Iif(Locked, "<b>yes</b>", "no") + "<br />\r\n";
            S += "Page when locked = <a href=\"" + HtmlWhenLocked + "\" target=\"_blank\">" + HtmlWhenLocked + "</a><br />\r\n";
            if (LastError != "") S += "Last error = <b>" + LastError + "</b><br />\r\n";
            S += "</span></p>";

            /*TABLE DES INSTANCES*/
            S += "<p><table  border=\"0\" cellpadding=\"5\" cellspacing=\"2\"> \r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">#</th>\r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">Created</th>\r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">Hits</th>\r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">Last Hit</th>\r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">Is Busy</th>\r\n";
                S += "\t<th style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center; background-color:#dddddd; font-weight:bold;\">Process ID</th>\r\n";
              // Iterates the pool while holding a lock on the pool object, reading each entry's
              // statistics and busy flag.
              lock (Instances)
              foreach (IshopInstance inst in Instances)
                {
                    S += "<tr>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + (inst.InstanceNum + 1) + "</td>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + inst.Created + "</td>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + inst.Hits + "</td>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + inst.LastHit + "</td>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + Api.Iif(inst.isIshopBusy, "yes", "no") + "</td>\r\n";
                        S += "\t<td style=\"font-family: Helvetica, Verdana, Arial, sans-serif; font-size: 12px; text-align:center;\">" + inst.ProcessId + "</td>\r\n";
                    S += "</tr>\r\n";
                }

            S += "</table></p>";

            return S;
        }


        /// <summary>
        /// Evaluate an expression and return its value. The result will be converted to string.
        /// </summary>
        /// <param name="var1">Expression to evaluate</param>
        public static string _EvalString(string var1)
        {
            // Nothing runs a full "nothing" call to obtain a busy instance's tunnel. The
            // expression is then evaluated through EvalMethod("eval") with its original text, not
            // the sanitized copy. Returns "" when no tunnel was obtained, with the reason in
            // LastError.
            TunnelIshop I1 = Nothing("_EvalString", var1);
            if (I1 == null) return "";
            string S = I1.EvalMethod("eval", var1).ToString();
            // Frees the instance that CallToTunnel left reserved.
            Instances[I1.Instance].isIshopBusy = false;
            return S;
        }

        /// <summary>
        /// Evaluate an expression and return its value. The result will be converted to int.
        /// </summary>
        /// <param name="var1">Expression to evaluate</param>
        public static int _EvalInt(string var1)
        {
            // Same path as _EvalString. No tunnel, or an evaluation or conversion exception,
            // yields 0.
            TunnelIshop I1 = Nothing("_EvalInt", var1);
            if (I1 == null) return 0;
            int S;
            try
            {
                 S = Convert.ToInt32(I1.EvalMethod("eval", var1));
            }
            catch 
            {
                S = 0;
            }
            Instances[I1.Instance].isIshopBusy = false;
            return S;
        }

        /// <summary>
        /// Evaluate an expression and return its value. The result will be converted to double.
        /// </summary>
        /// <param name="var1">Expression to evaluate</param>
        public static double _EvalDouble(string var1)
        {
            // No tunnel, or any evaluation or conversion exception, yields 0.0.
            TunnelIshop I1 = Nothing("_EvalDouble", var1);
            if (I1 == null) return 0.0D;
            double S;
            try
            {
                S = Convert.ToDouble(I1.EvalMethod("eval", var1));
            }
            catch 
            {
                S = 0.0;
            }
            Instances[I1.Instance].isIshopBusy = false;
            return S;
        }

        /// <summary>
        /// Evaluate an expression and return its value. The result will be converted to bool.
        /// </summary>
        /// <param name="var1">Expression to evaluate</param>
        public static bool _EvalBool(string var1)
        {
            // No tunnel, or any evaluation or conversion exception, yields false.
            TunnelIshop I1 = Nothing("_EvalBool", var1);
            if (I1 == null) return false;
            bool S;
            try
            {
                S = Convert.ToBoolean(I1.EvalMethod("eval", var1));
            }
            catch 
            {
                S = false;
            }
            Instances[I1.Instance].isIshopBusy = false;
            return S;
        }

        /// <summary>
        /// Evaluate an expression and return its value. The result will be converted to datetime.
        /// </summary>
        /// <param name="var1">Expression to evaluate</param>
        public static DateTime _EvalDateTime(string var1)
        {
            
            // January 1, 1900 is returned both when no tunnel is obtained and when conversion
            // fails.
            TunnelIshop I1 = Nothing("_EvalDateTime", var1);
            if (I1 == null) return new DateTime(1900, 1, 1);
            DateTime S;
            try
            {
                S = Convert.ToDateTime(I1.EvalMethod("eval", var1));
            }
            catch
            {
                S = new DateTime(1900, 1, 1);
            }
            Instances[I1.Instance].isIshopBusy = false;
            return S;
        }


        /// <summary>
        /// Execute a command
        /// </summary>
        /// <param name="cmd">Command to execute</param>
        public static string _DoCmd(string cmd)
        {
            // Runs the command through the tunnel's "docmd" method and frees the instance. Without
            // a tunnel a fixed message is returned, and LastError holds the cause.
            TunnelIshop I1 = Nothing("_DoCmd", cmd);
            if (I1 != null)
            {
                String S = I1.EvalMethod("docmd", cmd).ToString();
                Instances[I1.Instance].isIshopBusy = false;
                return S;
            }
            else 
                return "TunnelObject is null !";
        }

        /// <summary>
        /// Adds the items
        /// </summary>
        /// <returns>HTML page</returns>
        public static string AddItem(string Params)
        {
            // Each page method has two forms: this one forwards the given query string, the
            // parameterless one forwards the current request's. The lower-case name is the method
            // invoked on the instance. The result is its page text or an error message.
            return Call("additem", Params);
        }

        public static string AddItem()
        {
            // QueryString.ToString() gives the URL-encoded form, e.g. "ref=A12&qty=2", so values
            // reach the INI file still encoded.
            return Call("additem", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Adds the items
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Additems(string Params)
        {
            return Call("additems", Params);
        }

        public static string Additems()
        {
            return Call("additems", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Backups this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Backup(string Params)
        {
            return Call("backup", Params);
        }

        public static string Backup()
        {
            return Call("backup", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Changes the currency
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ChangeCurrency(string Params)
        {
            return Call("changecurrency", Params);
        }

        public static string ChangeCurrency()
        {
            return Call("changecurrency", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Creates the contact.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string CreateContact(string Params)
        {
            return Call("createcontact", Params);
        }

        public static string CreateContact()
        {
            return Call("createcontact", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Creates the customer.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string CreateCustomer(string Params)
        {
            return Call("createcustomer", Params);
        }

        public static string CreateCustomer()
        {
            return Call("createcustomer", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Creates the item.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string CreateItem(string Params)
        {
            return Call("createitem", Params);
        }

        public static string CreateItem()
        {
            return Call("createitem", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Customers the state.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string CustState(string Params)
        {
            return Call("custstate", Params);
        }

        public static string CustState()
        {
            return Call("custstate", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Delays this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Delay(string Params)
        {
            return Call("delay", Params);
        }

        public static string Delay()
        {
            return Call("delay", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Dellines this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string DelLine(string Params)
        {
            return Call("delline", Params);
        }

        public static string DelLine()
        {
            return Call("delline", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Gets the version
        /// </summary>
        /// <returns>HTML page</returns>
        public static string GetVersion(string Params)
        {
            // Goes through the full pool path like every page method, so it can create the first
            // instance and load the shared settings.
            return Call("getversion", Params);
        }

        public static string GetVersion()
        {
            return Call("getversion", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Lists the confirm
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ListConfirm(string Params)
        {
            return Call("listconfirm", Params);
        }

        public static string ListConfirm()
        {
            return Call("listconfirm", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Lists the subscribe
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ListSubscribe(string Params)
        {
            return Call("listsubscribe", Params);
        }

        public static string ListSubscribe()
        {
            return Call("listsubscribe", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Lists the unsubscribe
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ListUnsubscribe(string Params)
        {
            return Call("listunsubscribe", Params);
        }

        public static string ListUnsubscribe()
        {
            return Call("listunsubscribe", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Login of contact
        /// </summary>
        /// <returns>HTML page</returns>
        public static string LoginContact2(string Params)
        {
            return Call("logincontact2", Params);
        }

        public static string LoginContact2()
        {
            return Call("logincontact2", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Login of customer
        /// </summary>
        /// <returns>HTML page</returns>
        public static string LoginCustomer(string Params)
        {
            return Call("logincustomer", Params);
        }

        public static string LoginCustomer()
        {
            return Call("logincustomer", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Login of the customer2
        /// </summary>
        /// <returns>HTML page</returns>
        public static string LoginCustomer2(string Params)
        {
            return Call("logincustomer2", Params);
        }

        public static string LoginCustomer2()
        {
            return Call("logincustomer2", HttpContext.Current.Request.QueryString.ToString());
        }

        /// <summary>
        /// Modifs the line
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ModifLine(string Params)
        {
            return Call("modifline", Params);
        }

        public static string ModifLine()
        {
            return Call("modifline", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Modifs the pu
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ModifPu(string Params)
        {
            return Call("modifpu", Params);
        }

        public static string ModifPu()
        {
            return Call("modifpu", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Modifs the q.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ModifQ(string Params)
        {
            return Call("modifq", Params);
        }

        public static string ModifQ()
        {
            return Call("modifq", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Modifs the remise
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ModifRemise(string Params)
        {
            return Call("modifremise", Params);
        }

        public static string ModifRemise()
        {
            return Call("modifremise", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Nexts the previous item
        /// </summary>
        /// <returns>HTML page</returns>
        public static string NextPreviousItem(string Params)
        {
            return Call("nextpreviousitem", Params);
        }

        public static string NextPreviousItem()
        {
            return Call("nextpreviousitem", HttpContext.Current.Request.QueryString.ToString());
        }

        /// <summary>
        /// Opens the doc.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string OpenDoc(string Params)
        {
            return Call("opendoc", Params);
        }

        public static string OpenDoc()
        {
            return Call("opendoc", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Payments this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Payment(string Params)
        {
            return Call("payment", Params);
        }

        public static string Payment()
        {
            return Call("payment", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Prints the doc.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string PrintPdf(string Params)
        {
            return Call("printpdf", Params);
        }

        public static string PrintPdf()
        {
            return Call("printpdf", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Reboots this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Reboot(string Params)
        {
            // Forwards to the instance's "reboot" method; the pool entry itself is kept and freed
            // like any other call.
            return Call("reboot", Params);
        }

        public static string Reboot()
        {
            return Call("reboot", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Reindexes this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Reindex(string Params)
        {
            return Call("reindex", Params);
        }

        public static string Reindex()
        {
            return Call("reindex", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Resets this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Reset(string Params)
        {
            // Calls the instance's "reset" method through the normal path; it leaves the pool
            // intact, unlike _Reset.
            return Call("reset", Params);
        }

        public static string Reset()
        {
            return Call("reset", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Saves the action
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SaveAction(string Params)
        {
            return Call("saveaction", Params);
        }

        public static string SaveAction()
        {
            return Call("saveaction", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Searches the item.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SearchItem(string Params)
        {
            // If the instance does not expose the named method, InvokeMember throws and the
            // instance is removed from the pool.
            return Call("searchitem", Params);
        }

        public static string SearchItem()
        {
            return Call("searchitem", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Searches the SQL item.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SearchSqlItem(string Params)
        {
            return Call("searchsqlitem", Params);
        }

        public static string SearchSqlItem()
        {
            return Call("searchsqlitem", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Sends the mail
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SendMail(string Params)
        {
            return Call("sendmail", Params);
        }

        public static string SendMail()
        {
            return Call("sendmail", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Sends the doc.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SendPdf(string Params)
        {
            return Call("sendpdf", Params);
        }

        public static string SendPdf()
        {
            return Call("sendpdf", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the caddie
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowCaddie(string Params)
        {
            return Call("showcaddie", Params);
        }

        public static string ShowCaddie()
        {
            return Call("showcaddie", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the familles
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowFamilles(string Params)
        {
            return Call("showfamilles", Params);
        }

        public static string ShowFamilles()
        {
            return Call("showfamilles", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the item
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowItem(string Params)
        {
            return Call("showitem", Params);
        }

        public static string ShowItem()
        {
            return Call("showitem", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the items ss familles.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowItemsSsFamilles(string Params)
        {
            // The instance method is spelled with three consecutive s's ("showitemsssfamilles").
            return Call("showitemsssfamilles", Params);
        }

        public static string ShowItemsSsFamilles()
        {
            return Call("showitemsssfamilles", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the page
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowPage(string Params)
        {
            return Call("showpage", Params);
        }

        public static string ShowPage()
        {
            return Call("showpage", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the rayons
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowRayons(string Params)
        {
            return Call("showrayons", Params);
        }

        public static string ShowRayons()
        {
            return Call("showrayons", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Shows the ss familles.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ShowSsFamilles(string Params)
        {
            return Call("showssfamilles", Params);
        }

        public static string ShowSsFamilles()
        {
            return Call("showssfamilles", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// SQLs the exec.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SqlExec(string Params)
        {
            // Forwards like the others; the query string is written unchanged into the INI file.
            return Call("sqlexec", Params);
        }

        public static string SqlExec()
        {
            return Call("sqlexec", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Starts this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Start(string Params)
        {
            return Call("start", Params);
        }

        public static string Start()
        {
            return Call("start", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// SysInfoes this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string SysInfo(string Params)
        {
            return Call("sysinfo", Params);
        }

        public static string SysInfo()
        {
            return Call("sysinfo", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Tests the process
        /// </summary>
        /// <returns>HTML page</returns>
        public static string TestProcess(string Params)
        {
            return Call("testprocess", Params);
        }

        public static string TestProcess()
        {
            return Call("testprocess", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Tos the MCD server
        /// </summary>
        /// <returns>HTML page</returns>
        public static string ToMcdServer(string Params)
        {
            return Call("tomcdserver", Params);
        }

        public static string ToMcdServer()
        {
            return Call("tomcdserver", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Transforms the doc.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string TransformDoc(string Params)
        {
            return Call("transformdoc", Params);
        }

        public static string TransformDoc()
        {
            return Call("transformdoc", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Updates the customer.
        /// </summary>
        /// <returns>HTML page</returns>
        public static string UpdateCustomer(string Params)
        {
            return Call("updatecustomer", Params);
        }

        public static string UpdateCustomer()
        {
            return Call("updatecustomer", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Updates the piedsv
        /// </summary>
        /// <returns>HTML page</returns>
        public static string UpdatePiedsv(string Params)
        {
            return Call("updatepiedsv", Params);
        }

        public static string UpdatePiedsv()
        {
            return Call("updatepiedsv", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Uploads this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Upload(string Params)
        {
            return Call("upload", Params);
        }

        public static string Upload()
        {
            return Call("upload", HttpContext.Current.Request.QueryString.ToString());
        }


        /// <summary>
        /// Validates this instance
        /// </summary>
        /// <returns>HTML page</returns>
        public static string Validate(string Params)
        {
            return Call("validate", Params);
        }

        public static string Validate()
        {
            return Call("validate", HttpContext.Current.Request.QueryString.ToString());
        }

        /// <summary>
        /// Calls MercatorIshop::Nothing with a string
        /// </summary>
        /// <param name="cmd">Name of the calling method</param>
        /// <param name="param">Parameter to evaluate</param>
        private static TunnelIshop Nothing(string cmd, string param)
        {
            // Builds the query for the "nothing" call: the current query string, "&" if it is
            // non-empty, then cmd=param.
            string Q = HttpContext.Current.Request.QueryString.ToString();
            if (Q != "") Q += "&";
            // Characters that would break the key=value pairs or the one-line INI entry are
            // replaced. "&", "=" and tab become "_", CR and LF become spaces, then spaces become
            // %20. Example: "a = b&c" becomes "a%20_%20b_c", giving "..._EvalString=a%20_%20b_c".
            param = param.Replace("&", "_");
            param = param.Replace("=", "_");
            param = param.Replace("\r", " ");
            param = param.Replace("\t", "_");
            param = param.Replace("\n", " ");
            param = param.Replace(" ", "%20");
            Q += cmd + "=" + param;
            // Returns the tunnel with the instance still busy, or null with the failure text in
            // LastError.
            return CallToTunnel("nothing", Q);
        }

        /// <summary>
        /// Removes the quote delimiters from a value inserted in an expression
        /// </summary>
        private static string NoQuote(string s)
        {
            // Strips single quotes so a value cannot end the '...' literal it is placed in, e.g.
            // "l'an" becomes "lan". Null is returned unchanged.
            return s == null ? s : s.Replace("'", "");
        }

        /// <summary>
        /// Structure returned by LoginUser()
        /// </summary>
        public struct StructLoginUser
        {
            /// <summary>
            /// true if user log ok
            /// </summary>
            public bool isOk;

            /// <summary>
            /// Record of user if log ok
            /// </summary>
            public DataRow userRow;

            /// <summary>
            /// Error message if not ok (in French)
            /// </summary>
            public string lastError_F;

            /// <summary>
            /// Error message if not ok (in dutch)
            /// </summary>
            public string lastError_N;

            /// <summary>
            /// Error message if not ok (in English)
            /// </summary>
            public string lastError_E;

            /// <summary>
            /// Error message if not ok (in German)
            /// </summary>
            public string lastError_D;
        }







        /// <summary>
        /// Login a user (Mercator must be >= 7.3)
        /// </summary>
        /// <param name="nom">Name ot the user</param>
        /// <param name="passWord">Password</param>
        public static StructLoginUser LoginUser(string nom, string passWord)
        {
            // RepData is "?" only before any instance exists. Fetching it through _EvalString
            // creates one, which also loads MVersion for the version check below.
            if (RepData == "?") RepData = _EvalString("m.REP_DATA");

            Api.IsWeb = true;

            // Both inputs are trimmed before use; a null argument throws here.
            nom = nom.Trim();
            passWord = passWord.Trim();

            // Every field is set first, with empty messages and isOk false, so each early return
            // reports a failure.
            StructLoginUser retVal;
            retVal.lastError_F = "";
            retVal.lastError_N = "";
            retVal.lastError_E = "";
            retVal.lastError_D = "";
            retVal.userRow = null;
            retVal.isOk = false;


            // The second test is implied by the first; only MVersion >= 730 passes. For example
            // "7.3" (730) passes, "7.2" (720) fails.
            if (!((MVersion >= 730) && !(MVersion < 0)))
            {
                retVal.lastError_F = string.Format("Version minimum : 7.3 ! ({0})", MVersion.ToString());
                retVal.lastError_N = string.Format("Minimum versie : 7.3 ! ({0})", MVersion.ToString());
                retVal.lastError_E = string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());
                retVal.lastError_D = string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());
                return retVal;
            }


            if (nom.Trim() == "")
            {
                retVal.lastError_F = "Le nom est vide !";
                retVal.lastError_N = "De naam is leeg !";
                retVal.lastError_E = "The name is empty !";
                retVal.lastError_D = "Name leer !";
                return retVal;
            }

            // The name is bound as a Char parameter. code is also returned as varbinary(8) under
            // the alias code_crypt for the byte comparison.
            DataSet ds = Api.Zselect
                (
                RepData,
                "select *,cast(code as varbinary(8)) as code_crypt from users (NOLOCK) where nom=@NOM",
                new MercatorSqlParam("@NOM", nom, SqlDbType.Char)
                );

            // A null DataSet means the query failed; Api.LastError is copied into all four
            // languages.
            if (ds == null)
            {
                retVal.lastError_F = Api.LastError;
                retVal.lastError_N = Api.LastError;
                retVal.lastError_E = Api.LastError;
                retVal.lastError_D = Api.LastError;
                return retVal;
            }

            // No row means an unknown name; when several rows match, only the first is used.
            if (ds.Tables[0].Rows.Count == 0)
            {
                retVal.lastError_F = "Utilisateur non trouvé !";
                retVal.lastError_N = "Gebruiker niet gevonden !";
                retVal.lastError_E = "User not found !";
                retVal.lastError_D = "Benutzer nicht gefunden !";
                return retVal;
            }

            //Crypt the password
            byte[] xPassword = Api.Crypt
                (
                    passWord.ToUpper().PadRight(8), //TOUPPER
                    ds.Tables[0].Rows[0]["Id"].ToString()
                );

            //Get the crypted Password of the user
            byte[] xCode = (byte[])ds.Tables[0].Rows[0]["Code_crypt"];

            //Compare the 8 bytes
            if (
                xPassword[0] == xCode[0] &
                xPassword[1] == xCode[1] &
                xPassword[2] == xCode[2] &
                xPassword[3] == xCode[3] &
                xPassword[4] == xCode[4] &
                xPassword[5] == xCode[5] &
                xPassword[6] == xCode[6] &
                xPassword[7] == xCode[7]
                )
            {
                // Success requires all eight bytes to match, and the single & evaluates every
                // comparison. The password was uppercased and space-padded to eight characters
                // before Api.Crypt with the row's Id, e.g. "abc" becomes "ABC     ". "Code_crypt"
                // finds the code_crypt alias because DataTable column lookup falls back to a
                // case-insensitive match.
                retVal.userRow = ds.Tables[0].Rows[0];
                retVal.isOk = true;
            }
            else
            {
                retVal.lastError_F = "Mot de passe incorrect !";
                retVal.lastError_N = "Ongeldig paswoord !";
                retVal.lastError_E = "Incorrect password !";
                retVal.lastError_D = "Unrichtiger Kennwort !";
            }

            return retVal;
        }


        /// <summary>
        /// List all reports of a user in XMLs (Mercator >= 7.3)
        /// </summary>
        /// <param name="IdUser">Guid of the user</param>
        public static string ListAllReports(string IdUser)
        {
            // An empty module is passed as '' to the instance.
            return ListAllReports(IdUser, "");
        }
        /// <summary>
        /// List all reports of a user in XMLs (Mercator >= 7.3)
        /// </summary>
        /// <param name="IdUser">Guid of the user</param>
        /// <param name="Module">x(3) like 'ORD', 'FAC', etc...</param>
        public static string ListAllReports(string IdUser, string Module)
        {
            // MVersion stays 0 until some call has created an instance, so on a fresh pool this
            // returns the message with value 0.
            if (!((MVersion >= 730) && !(MVersion < 0)))
                return string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());


            // Both values are quote-stripped and placed in a docum_global expression with .T. as
            // its first argument. "" comes back when no tunnel was obtained.
            return _EvalString(string.Format("docum_global(.T.,'{0}','{1}')", NoQuote(IdUser), NoQuote(Module)));
        }


        /// <summary>
        /// Add reportings constants to an Sql request (Mercator >= 7.3)
        /// </summary>
        /// <param name="Langue">Code of language : 'N', 'F', 'E', 'D'</param>
        /// <param name="IdDoc">Id of invoice</param>
        public static string ReportingsContants1(string Langue, string IdDoc)
        {
            if (!((MVersion >= 730) && !(MVersion < 0)))
                return string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());

            // Language and document id are quote-stripped and passed as literals to
            // docum_constants_1.
            return _EvalString(string.Format("docum_constants_1('{0}','{1}')", NoQuote(Langue), NoQuote(IdDoc)));
        }

        /// <summary>
        /// Add reportings constants to an Sql request (Mercator >= 7.3)
        /// </summary>
        /// <param name="Langue">Code of language : 'N', 'F', 'E', 'D'</param>
        /// <param name="Sql">Sql request</param>
        public static string ReportingsContants2(string Langue, string Sql)
        {
            if (!((MVersion >= 730) && !(MVersion < 0)))
                return string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());

            // The SQL goes through a temporary file whose path is put in the expression. The SQL
            // text keeps its quotes and line breaks instead of being quote-stripped.
            string tmpSql = Api.TmpFilename();
            Api.StrToFile(Sql, tmpSql);
            return _EvalString(string.Format("docum_constants_2('{0}','{1}')", NoQuote(Langue), tmpSql));
        }

        /// <summary>
        /// Add reportings constants to an Sql request (Mercator >= 7.3)
        /// </summary>
        /// <param name="IdUser">Guid of the user</param>
        /// <param name="Sql">Sql request, you can set parameters by using ? char and count order</param>
        /// <param name="IdDoc">Id of invoice</param>
        public static string RunReport(string IdUser, string Sql, string IdDoc)
        {
            if (!((MVersion >= 730) && !(MVersion < 0)))
                return string.Format("Minimum version : 7.3 ! ({0})", MVersion.ToString());

            // Rebuilds the query string from decoded values, e.g. "?a=1&b=x%20y" gives "a=1&b=x y"
            // once the trailing "&" is removed.
            string Q="";
            foreach(string Para in HttpContext.Current.Request.QueryString)
            {
                 Q+=Para+"="+HttpContext.Current.Request.QueryString[Para]+"&";
            }			
			if(Q!="") Q = Q.Substring(0, Q.Length-1);  //supprime & a droite

            // The SQL and the parameters each go into their own temporary file. Both paths, plus
            // the quote-stripped document and user ids, are passed to docum_run_report.
            string tmpSql = Api.TmpFilename();
            Api.StrToFile(Sql, tmpSql);

            string tmpParams = Api.TmpFilename();
            Api.StrToFile(Q, tmpParams);

            return _EvalString(string.Format("docum_run_report('{0}','{1}','{2}','{3}')", tmpSql, NoQuote(IdDoc), tmpParams, NoQuote(IdUser)));
            
        }




    }
}
