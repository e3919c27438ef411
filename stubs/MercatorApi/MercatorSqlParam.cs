// Stand-in for the maker's library MercatorApi, which no registry serves: a named parameter of a query.
using System.Data;

namespace MercatorApi
{
    public class MercatorSqlParam
    {
        internal readonly string Name;
        internal readonly object Value;

        public MercatorSqlParam(string name, object value, SqlDbType type)
        {
            Name = name;
            Value = value;
        }
    }
}
