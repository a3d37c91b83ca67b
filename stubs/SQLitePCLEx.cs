// Stand-in for the SQLitePCLEx library, which can't be had here: only what Program calls,
// handing on to SQLitePCLRaw's own provider registration.
namespace SQLitePCLEx
{
    public static class raw
    {
        public static void SetProvider(SQLite3Provider_sqlite3 provider)
        {
            SQLitePCL.raw.SetProvider(provider.Provider);
        }
    }

    /// <summary>
    /// The provider over the system's libsqlite3.
    /// </summary>
    public sealed class SQLite3Provider_sqlite3
    {
        internal SQLitePCL.ISQLite3Provider Provider { get; } = new SQLitePCL.SQLite3Provider_sqlite3();
    }
}
