// Stand-in for the maker's library MercatorTunnel, which no registry serves: calls the methods of the
// shop server's tunnel object by late binding.
using System;
using System.Reflection;

namespace MercatorTunnel
{
    public class Tunnel
    {
        private readonly object foxObject;

        public Tunnel(object FoxObject)
        {
            foxObject = FoxObject;
        }

        /// <summary>
        /// Calls the method of the tunnel object and returns its answer
        /// </summary>
        public object EvalMethod(string method, string arg)
        {
            return foxObject.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, foxObject, new object[] { arg });
        }

        /// <summary>
        /// What the server's eval answers, as int; 0 when it can't answer
        /// </summary>
        public int EvalInt(string expr)
        {
            try
            {
                return Convert.ToInt32(EvalMethod("eval", expr));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// What the server's eval answers, as string; "" when it can't answer
        /// </summary>
        public string EvalString(string expr)
        {
            try
            {
                return Convert.ToString(EvalMethod("eval", expr));
            }
            catch
            {
                return "";
            }
        }
    }
}
