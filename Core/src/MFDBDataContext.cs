/*
 * A LINQ to SQL context over the classes mapped in Tables.cs. Its connection is built here rather
 * than by DataContext from a string, so any ADO.NET provider registered under the configured name
 * can serve it. The connection string passed in may vary, but the provider name is always read
 * from the MFDB entry. Each Table property asks GetTable for its mapped class.
 */
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Core
{
    /// <summary>
    /// The LINQ to SQL context of the MFDB database. Its connection comes from the ADO.NET
    /// provider that the providerName of the connection string MFDB in the config names.
    /// </summary>
    public class MFDBDataContext : DataContext
    {
        /// <summary>
        /// Shared by every context, so the attribute mapping is built once for the process rather
        /// than for each new context.
        /// </summary>
        private static readonly MappingSource mappingSource = new AttributeMappingSource();

        public MFDBDataContext(string connection)
            : base(CreateConnection(connection), mappingSource)
        {
        }
        /// <summary>
        /// Throws NullReferenceException when the config has no MFDB entry.
        /// </summary>
        public MFDBDataContext()
            : this(ConfigurationManager.ConnectionStrings["MFDB"].ConnectionString)
        {
        }

        private static IDbConnection CreateConnection(string connection)
        {
            string provider = ConfigurationManager.ConnectionStrings["MFDB"].ProviderName;
            // GetFactory throws ArgumentException when no provider is registered under that
            // invariant name.
            DbConnection result = DbProviderFactories.GetFactory(provider).CreateConnection();
            result.ConnectionString = connection;
            return result;
        }

        public Table<News> News { get { return GetTable<News>(); } }
        public Table<ChatSessions> ChatSessions { get { return GetTable<ChatSessions>(); } }
        public Table<ChatMessages> ChatMessages { get { return GetTable<ChatMessages>(); } }
        public Table<Users> Users { get { return GetTable<Users>(); } }
        public Table<Dialogs> Dialogs { get { return GetTable<Dialogs>(); } }
        public Table<Messages> Messages { get { return GetTable<Messages>(); } }
        public Table<Requests> Requests { get { return GetTable<Requests>(); } }
        public Table<Responces> Responces { get { return GetTable<Responces>(); } }
        public Table<Logs> Logs { get { return GetTable<Logs>(); } }
        public Table<Sessions> Sessions { get { return GetTable<Sessions>(); } }
    }
}
