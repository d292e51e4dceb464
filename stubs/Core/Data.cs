// Stand-in for the platform core's data layer (RenvoVio.TorveLio.Core ORM and DataProvider, the
// maker's own library, not here): tables of rows kept in memory for the life of the process, no
// database. Rows are copied in and out, so a row changes in its table only by ApplyAsync.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.TorveLio.Core.ORM
{
    internal static class MemoryTables
    {
        internal static readonly object Lock = new object();
        internal static Dictionary<Type, Dictionary<Guid, object>> Tables = new Dictionary<Type, Dictionary<Guid, object>>();

        internal static Dictionary<Guid, object> Of(Type type)
        {
            if (!Tables.TryGetValue(type, out var table))
                Tables[type] = table = new Dictionary<Guid, object>();
            return table;
        }

        internal static Dictionary<Type, Dictionary<Guid, object>> Copy(Dictionary<Type, Dictionary<Guid, object>> tables) =>
            tables.ToDictionary(t => t.Key, t => new Dictionary<Guid, object>(t.Value));
    }

    public abstract class DbObject<T> where T : DbObject<T>
    {
        public Guid Id { get; set; }

        public static Task<List<T>> SelectAsync() => Task.FromResult(Select(_ => true));

        public static Task<List<T>> SelectAsync(Filter filter) => Task.FromResult(Select(filter.Matches));

        public static Task<T> SelectByKey(Guid key) => Task.FromResult(Select(r => r.Id == key).FirstOrDefault());

        public static Task<int> GetCountAsync() => Task.FromResult(Select(_ => true).Count);

        /// <summary>
        /// Inserts each row, or updates the row of the same Id.
        /// </summary>
        public static Task ApplyAsync(params DbObject<T>[] rows)
        {
            lock (MemoryTables.Lock)
            {
                var table = MemoryTables.Of(typeof(T));
                foreach (var row in rows)
                    table[row.Id] = row.MemberwiseClone();
            }
            return Task.CompletedTask;
        }

        public static Task DeleteEntitiesAsync(List<DbObject<T>> rows)
        {
            lock (MemoryTables.Lock)
            {
                var table = MemoryTables.Of(typeof(T));
                foreach (var row in rows)
                    table.Remove(row.Id);
            }
            return Task.CompletedTask;
        }

        public Task ApplyAsync() => ApplyAsync(this);

        /// <summary>
        /// A database writes only the changed columns of a tracked row; here the whole row is written
        /// by ApplyAsync, which gives the same result.
        /// </summary>
        public void StartTracking()
        {
        }

        private static List<T> Select(Func<T, bool> match)
        {
            lock (MemoryTables.Lock)
            {
                return MemoryTables.Of(typeof(T)).Values.Cast<T>().Where(match).Select(r => (T)r.MemberwiseClone()).ToList();
            }
        }
    }

    /// <summary>
    /// Conditions that all must hold: Filter.And.Equal(value, propertyName)...
    /// </summary>
    public class Filter
    {
        private readonly List<KeyValuePair<string, object>> _conditions = new List<KeyValuePair<string, object>>();

        public static Filter And => new Filter();

        public Filter Equal(object value, string propertyName)
        {
            _conditions.Add(new KeyValuePair<string, object>(propertyName, value));
            return this;
        }

        internal bool Matches(object row) =>
            _conditions.All(c => Equals(row.GetType().GetProperty(c.Key).GetValue(row), c.Value));
    }
}

namespace RenvoVio.TorveLio.Core.DataProvider
{
    using RenvoVio.TorveLio.Core.ORM;

    /// <summary>
    /// One transaction over all tables: a rollback, or a dispose without commit, puts every row back
    /// as it was at the begin. The isolation level is not kept: other writers see the rows at once.
    /// </summary>
    public class SharedTransaction : IDisposable
    {
        private Dictionary<Type, Dictionary<Guid, object>> _begin;

        public Task BeginTransactionAsync(IsolationLevel isolationLevel)
        {
            lock (MemoryTables.Lock)
            {
                _begin = MemoryTables.Copy(MemoryTables.Tables);
            }
            return Task.CompletedTask;
        }

        public Task CommitAsync()
        {
            _begin = null;
            return Task.CompletedTask;
        }

        public Task RollbackAsync()
        {
            lock (MemoryTables.Lock)
            {
                if (_begin != null)
                    MemoryTables.Tables = _begin;
                _begin = null;
            }
            return Task.CompletedTask;
        }

        public void Dispose() => RollbackAsync();
    }
}
