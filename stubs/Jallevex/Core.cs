// Stand-in for the host platform's ORM and SQL layer (Jallevex.Core): entity objects work on the
// rows of the host store (Jallevex.Host.HostData); SQL is not executed, it is kept and answered
// from the store's query entries.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.Host;

namespace Jallevex.DAL
{
    public class SqlDataStore
    {
        public Jallevex.Core.DbStore DbStore { get; private set; } = new Jallevex.Core.DbStore();

        /// <summary>Runs a query on the database the connection string names: the store's matching query entry.</summary>
        public DataTable GetDataTable(string connectionString, Jallevex.Core.NativeQueryCommand command)
        {
            return SqlNativeQuery.Answer(command);
        }
    }
}

namespace Jallevex.Core
{
    /// <summary>The platform's database transaction; the stand-in executes no SQL, so there is nothing to commit or undo.</summary>
    public class DbStore
    {
        public void BeginTransaction() { }
        public void Commit() { }
        public void Rollback() { }
    }

    public enum SortDirection
    {
        ASC,
        Ascending,
        Asc,
        Desc,
        DESC,
        Descending,
        DESCENDING
    }

    public class ObjectContext
    {
        readonly Dictionary<IDictionary<string, object>, EntityObject> loaded = new Dictionary<IDictionary<string, object>, EntityObject>();
        readonly List<EntityObject> pending = new List<EntityObject>();

        public ObjectContext() { DataStore = new SqlDataStore(); }
        public ObjectContext(SqlDataStore store) { DataStore = store; }

        public SqlDataStore DataStore { get; private set; }
        /// <summary>Set to read without the platform's global cache; the stand-in has none.</summary>
        public bool ForbidGlobalCache { get; set; }

        /// <summary>The account set's database, as the GUID its connection gives (the same for every user of it).</summary>
        public string DatabaseGUID
        {
            get
            {
                string database = ConnectionString ?? "";
                try { database = new Jallevex.Common.Base.EncryptTripleDes().Decrypt(database).Split('\u000B')[0]; }
                catch (Exception) { }
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(database))).ToString();
            }
        }

        /// <summary>A new context on the same database and user, with changes of its own.</summary>
        public ObjectContext Clone()
        {
            return new ObjectContext(DataStore) { ConnectionString = ConnectionString };
        }

        public string ConnectionString { get; set; }

        /// <summary>
        /// The rows this context has read or created, one table for each entity of the store that
        /// has a table name, named by it (an entity the context has not read gives an empty table).
        /// </summary>
        public DataSet DataSet
        {
            get
            {
                var ds = new DataSet();
                foreach (var entity in HostData.Entities.Where(e => e.Value.Table != "" && !ds.Tables.Contains(e.Value.Table)))
                {
                    var rows = loaded.Values.Concat(pending).Distinct().Where(eo => eo.EntityMap.EntityID == entity.Key && !eo.Deleted).Select(eo => eo.Current()).ToList();
                    DataTable table = SqlNativeQuery.ToTable(rows);
                    foreach (string column in entity.Value.Columns)
                        if (!table.Columns.Contains(column)) table.Columns.Add(column);
                    table.TableName = entity.Value.Table;
                    ds.Tables.Add(table);
                }
                return ds;
            }
        }

        /// <summary>The class of the named assembly, created in this process with this context, as the platform's remote call reaches it.</summary>
        public RemoteObjectProxy GetRemoteObjectProxy(string dllName, string typeName)
        {
            return new RemoteObjectProxy(Jallevex.Runtime.BusiLogic.RemoteObjects.Create(dllName, typeName, this));
        }

        /// <summary>The user the context runs as: the part after char 11 of its encrypted connection string.</summary>
        public int UserID
        {
            get
            {
                string[] parts = new Jallevex.Common.Base.EncryptTripleDes().Decrypt(ConnectionString).Split('\u000B');
                return parts.Length > 1 ? int.Parse(parts[1]) : 0;
            }
        }

        /// <summary>Set by a save check to let the platform skip its own checks on the save.</summary>
        public bool SaveNoCheck { get; set; }

        internal EntityObject Wrap(int entityID, Dictionary<string, object> row)
        {
            if (!loaded.TryGetValue(row, out EntityObject eo))
                loaded[row] = eo = Typed(entityID, row);
            return eo;
        }

        /// <summary>The platform's typed object for the rows of its metadata and attachment entities.</summary>
        internal EntityObject Typed(int entityID, Dictionary<string, object> row)
        {
            switch (entityID)
            {
                case Jallevex.MetaData.DataEntity.MetaEntityID: return new Jallevex.MetaData.DataEntity(this, row);
                case Jallevex.MetaData.DataEntityCol.MetaEntityID: return new Jallevex.MetaData.DataEntityCol(this, row);
                case Jallevex.BusinessObject.AccessoriesEntry.EntryEntityID: return new Jallevex.BusinessObject.AccessoriesEntry(this, row);
                case Jallevex.BusinessObject.AccessoriesContent.ContentEntityID: return new Jallevex.BusinessObject.AccessoriesContent(this, row);
                case Jallevex.BusinessObject.Accessories.AccessoriesEntityID: return new Jallevex.BusinessObject.Accessories(this, row);
                default: return new EntityObject(this, entityID, row, false);
            }
        }

        /// <summary>The entity's rows created in this context and not saved yet.</summary>
        internal List<EntityObject> NewObjects(int entityID)
        {
            return pending.Where(eo => eo.IsNew && !eo.Deleted && eo.EntityMap.EntityID == entityID).ToList();
        }

        internal void Track(EntityObject eo)
        {
            if (!pending.Contains(eo)) pending.Add(eo);
        }

        public void SaveChanges()
        {
            foreach (EntityObject eo in pending.ToList())
            {
                EntityTable table = HostData.Entity(eo.EntityMap.EntityID);
                if (eo.Deleted)
                {
                    if (!eo.IsNew) { table.Rows.Remove(eo.Values); HostData.Changes.Add(eo.EntityMap.EntityID + "/" + eo.PrimaryKeyValue + " deleted"); }
                    continue;
                }
                if (eo.IsNew)
                {
                    table.Rows.Add(eo.Values);
                    loaded[eo.Values] = eo;
                }
                foreach (var change in eo.Changes) eo.Values[change.Key] = change.Value;
                HostData.Changes.Add(eo.EntityMap.EntityID + "/" + eo.PrimaryKeyValue + (eo.IsNew ? " added: " : " changed: ") + string.Join(", ", eo.Changes.Select(c => c.Key + "=" + c.Value)));
                eo.Changes.Clear();
                eo.IsNew = false;
            }
            pending.Clear();
        }

        /// <summary>Forgets the objects the context holds and their unsaved changes; later reads load the rows again.</summary>
        public void Clear()
        {
            foreach (EntityObject eo in pending) { eo.Changes.Clear(); eo.Deleted = false; }
            pending.Clear();
            loaded.Clear();
        }

        public void RejectChanges()
        {
            foreach (EntityObject eo in pending) { eo.Changes.Clear(); eo.Deleted = false; }
            pending.Clear();
        }

        public DataTable GetDataTableFromDataStore(NativeQueryCommand command)
        {
            return SqlNativeQuery.Answer(command);
        }

        /// <summary>One table for each command, in order, named by its DataTableName.</summary>
        public DataSet GetDataSetFromDataStore(List<NativeQueryCommand> commands)
        {
            var ds = new DataSet();
            foreach (NativeQueryCommand command in commands)
            {
                DataTable dt = SqlNativeQuery.Answer(command);
                if (!string.IsNullOrEmpty(command.DataTableName)) dt.TableName = command.DataTableName;
                ds.Tables.Add(dt);
            }
            return ds;
        }
    }

    public class EntityMap
    {
        public EntityMap(int entityID) { EntityID = entityID; }
        public int EntityID { get; private set; }
        public string TableName { get { return HostData.Entity(EntityID).Table; } }

        /// <summary>The entity's metadata row (entity 10); an empty one when the store describes none.</summary>
        public Jallevex.MetaData.DataEntity DataEntity
        {
            get
            {
                var context = new ObjectContext();
                return new Jallevex.MetaData.DataEntityFactory(context).FindObject(EntityID)
                    ?? new Jallevex.MetaData.DataEntity(context, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "ID", EntityID } });
            }
        }

        /// <summary>The names of the columns the entity's rows have, whatever their case.</summary>
        public ICollection<string> Columns
        {
            get { return new HashSet<string>(HostData.Entity(EntityID).Columns, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>The column's metadata, or null when no row of the entity has the column.</summary>
        public object GetDataEntityCol(string name)
        {
            string column = HostData.Entity(EntityID).Columns.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            return column == null ? null : new Jallevex.MetaData.MetaData_EntityBase { Name = column };
        }
    }

    /// <summary>A row's tree in its entity: the rows below it through ParentID.</summary>
    public class ObjectHiberarchy
    {
        readonly EntityObject eo;
        public ObjectHiberarchy(EntityObject eo) { this.eo = eo; }

        /// <summary>The row and every row below it, each before its children.</summary>
        public EntityObjectList GetAllLevelChildrenWithSelf()
        {
            var list = new EntityObjectList { eo };
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(eo.Context, eo.EntityMap.EntityID);
            for (int i = 0; i < list.Count; i++)
                list.AddRange(factory.FindAllObjects().Where(c => Equals(c.GetProperty("ParentID"), list[i].PrimaryKeyValue) && !list.Contains(c)));
            return list;
        }
    }

    /// <summary>A class reached through the platform's remote call: its public methods are called by name.</summary>
    public class RemoteObjectProxy
    {
        readonly object target;
        public RemoteObjectProxy(object target) { this.target = target; }

        public object Invoke(string method, params object[] args)
        {
            return Jallevex.Runtime.BusiLogic.RemoteObjects.Invoke(target, method, args);
        }
    }

    /// <summary>The platform's error for a failure it reports to the user.</summary>
    public class JallevexException : Exception
    {
        public JallevexException(string message) : base(message) { }
    }

    public interface INativeQuery
    {
        DataTable GetDataTable(string connectionString, NativeQueryCommand command);
        DataTable GetDataTable(string connectionString, NativeQueryCommand command, bool inTransaction);
        int ExecuteNonQuery(string connectionString, NativeQueryCommand command);
        object ExecuteScalar(string connectionString, NativeQueryCommand command);
    }

    /// <summary>Reads the entity metadata rows (entity 10).</summary>
    public class DataEntityFactoryBase
    {
        readonly ObjectContext context;
        public DataEntityFactoryBase(ObjectContext context) { this.context = context; }

        public Jallevex.MetaData.DataEntity FindObject(object entityID)
        {
            return (Jallevex.MetaData.DataEntity)EntityObjectFactory.GetInstance(context, Jallevex.MetaData.DataEntity.MetaEntityID).FindObject(entityID);
        }
    }

    public static class Toolkit
    {
        /// <summary>The platform's empty date, 1799-01-02 (the plug-in takes a year of 1799 or earlier for "no date").</summary>
        public static DateTime GetDateTimeDefaultValue()
        {
            return new DateTime(1799, 1, 2);
        }

        /// <summary>The database server's time: this machine's.</summary>
        public static DateTime GetServerTime(ObjectContext context)
        {
            return DateTime.Now;
        }

        /// <summary>The database server's time: this machine's.</summary>
        public static DateTime ServerCurrentTime()
        {
            return DateTime.Now;
        }
    }

    public static class JallevexOperationLog
    {
        /// <summary>Loads the operation-log settings for the context; the stand-in keeps none.</summary>
        public static void LoadOperationLogConfig(NativeQuery query, ObjectContext context)
        {
        }

        /// <summary>Adds an entry to the platform's operation log: kept in the statements ("OperationLog KIND user USER CLIENT (IP): TEXT").</summary>
        public static void AddOperationLog(Jallevex.Common.Enum.OperationLog kind, ObjectContext context, int userID, string clientName, string clientIP, string text)
        {
            HostData.Answer("OperationLog " + kind + " user " + userID + " " + clientName + " (" + clientIP + "): " + text);
        }
    }

    /// <summary>Entity IDs of the platform's business objects.</summary>
    public enum BizObjectEntity
    {
        CustomerType = 290,
        RecPayBillExport = 2279636,
        RecPayBillExportType = 2275340,
        RecPayBillExportTypeParm = 2275351
    }

    public class EntityObject
    {
        internal readonly Dictionary<string, object> Values;
        internal readonly Dictionary<string, object> Changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal bool IsNew;
        internal bool Deleted;

        internal EntityObject(ObjectContext context, int entityID, Dictionary<string, object> row, bool isNew)
        {
            Context = context;
            EntityMap = new EntityMap(entityID);
            Values = row;
            IsNew = isNew;
        }

        public ObjectContext Context { get; private set; }
        public EntityMap EntityMap { get; private set; }

        /// <summary>The row as a DataRow of its entity's table, with its current values (its table holds this row).</summary>
        public DataRow Row
        {
            get
            {
                DataTable table = SqlNativeQuery.ToTable(new List<Dictionary<string, object>> { Current() });
                table.TableName = EntityMap.TableName;
                return table.Rows[0];
            }
        }

        public int? PrimaryKeyValue
        {
            get { object id = GetProperty("ID"); return id == null ? 0 : Convert.ToInt32(id); }
        }

        public object GetProperty(string name)
        {
            if (Changes.TryGetValue(name, out object v)) return v;
            return Values.TryGetValue(name, out v) ? v : null;
        }

        public void SetProperty(string name, object value)
        {
            // A bit column takes 1/0 as SQL Server's bit does, and holds true/false.
            if (value != null && !(value is bool) && !(value is string) && value is IConvertible
                && HostData.Entity(EntityMap.EntityID).Rows.Any(r => r.TryGetValue(name, out object v) && v is bool))
                value = Convert.ToBoolean(value);
            Changes[name] = value is DBNull ? null : ToColumnType(name, value);
            Context.Track(this);
        }

        /// <summary>
        /// A text value in the type the entity's rows hold in the column, as the database stores it
        /// ("12" in an int column, a date's text in a date column, "1"/"0" in a bit column); other
        /// values, and text that does not convert or whose column no row shows, stay as they are.
        /// </summary>
        object ToColumnType(string name, object value)
        {
            if (!(value is string)) return value;
            Type type = HostData.Entity(EntityMap.EntityID).Rows
                .Select(r => r.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value)
                .FirstOrDefault(v => v != null)?.GetType();
            if (type == null || type == value.GetType() || !typeof(IConvertible).IsAssignableFrom(type)) return value;
            try
            {
                if (type == typeof(bool) && value is string text && decimal.TryParse(text, out decimal number)) return number != 0;
                return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return value; }
            catch (InvalidCastException) { return value; }
            catch (OverflowException) { return value; }
        }

        /// <summary>Follows the entity's relations: the row of the related entity that the property's value names.</summary>
        public EntityObject GetRelatedObject(string name)
        {
            object id = GetProperty(name);
            if (id == null || !HostData.Entity(EntityMap.EntityID).Relations.TryGetValue(name, out int related)) return null;
            return EntityObjectFactory.GetInstance(Context, related).FindObject(Convert.ToInt32(id));
        }

        /// <summary>Points the property at the related row: the property takes the related row's key column.</summary>
        public void SetRelatedObject(EntityObject related, string name, string key)
        {
            SetProperty(name, related.GetProperty(key));
        }

        /// <summary>The row named by this row's ParentID, in the same entity.</summary>
        public EntityObject ParentObject
        {
            get
            {
                object parent = GetProperty("ParentID");
                return parent == null ? null : EntityObjectFactory.GetInstance(Context, EntityMap.EntityID).FindObject(parent);
            }
        }

        /// <summary>The row's place in its tree (ParentID).</summary>
        public ObjectHiberarchy ObjectHiberarchy { get { return new ObjectHiberarchy(this); } }

        /// <summary>The row of the parent entity whose child this row is (the entity whose children name this one).</summary>
        public EntityObject ParentEntityObject
        {
            get
            {
                foreach (var e in HostData.Entities)
                    if (e.Value.Children.TryGetValue(EntityMap.EntityID, out string column) && GetProperty(column) != null)
                        return EntityObjectFactory.GetInstance(Context, e.Key).FindObject(GetProperty(column));
                return null;
            }
        }

        /// <summary>Marks the row deleted; it goes at SaveChanges.</summary>
        public void Delete()
        {
            Deleted = true;
            Context.Track(this);
        }

        /// <summary>Marks every child row of every child entity deleted.</summary>
        public void DeleteChildEntityObjects()
        {
            foreach (int child in HostData.Entity(EntityMap.EntityID).Children.Keys)
                foreach (EntityObject eo in GetChildEntityObjects(child)) eo.Delete();
        }

        /// <summary>The rows of the child entity whose linking column holds this row's ID, saved or created in the context.</summary>
        public EntityObjectList GetChildEntityObjects(int childEntityID)
        {
            if (!HostData.Entity(EntityMap.EntityID).Children.TryGetValue(childEntityID, out string column))
                return new EntityObjectList();
            EntityObjectList list = EntityObjectFactory.GetInstance(Context, childEntityID).Find(column + "={0}", PrimaryKeyValue);
            // Child rows created in the context and not saved yet belong to the row as well.
            list.AddRange(Context.NewObjects(childEntityID).Where(eo => !list.Contains(eo) && Filter.Compare(eo.GetProperty(column) ?? "", PrimaryKeyValue) == 0));
            return list;
        }

        /// <summary>The bill's number, as the platform shows the object.</summary>
        public override string ToString()
        {
            return Convert.ToString(GetProperty("Number") ?? PrimaryKeyValue);
        }

        internal Dictionary<string, object> Current()
        {
            var row = new Dictionary<string, object>(Values, StringComparer.OrdinalIgnoreCase);
            foreach (var c in Changes) row[c.Key] = c.Value;
            return row;
        }
    }

    public class ObjectListBase : List<EntityObject>
    {
        /// <summary>Orders the list by the column, nulls first.</summary>
        public void Sort(string column, SortDirection direction)
        {
            bool descending = FetchSpecification.IsDescending(direction);
            Sort((a, b) => (descending ? -1 : 1) * Filter.Compare(a.GetProperty(column) ?? "", b.GetProperty(column) ?? ""));
        }
    }

    public class EntityObjectList : ObjectListBase
    {
        /// <summary>The rows of the list that the filter takes.</summary>
        public EntityObjectList Find(string filter, params object[] args)
        {
            var list = new EntityObjectList();
            var test = new Filter(filter, args);
            var columns = new HashSet<string>(this.SelectMany(eo => eo.Current().Keys), StringComparer.OrdinalIgnoreCase);
            list.AddRange(this.Where(eo => string.IsNullOrWhiteSpace(filter) || test.Test(eo.Current(), columns)));
            return list;
        }

        public EntityObject FindFirst(string filter, params object[] args)
        {
            return Find(filter, args).FirstOrDefault();
        }
    }

    public class EntityObjectFactory
    {
        readonly ObjectContext context;

        EntityObjectFactory(ObjectContext context, int entityID)
        {
            this.context = context;
            EntityMap = new EntityMap(entityID);
        }

        public static EntityObjectFactory GetInstance(ObjectContext context, long entityID)
        {
            return new EntityObjectFactory(context, (int)entityID);
        }

        /// <summary>How related rows are fetched; the stand-in reads them from memory whatever it is.</summary>
        public Jallevex.Common.Enum.BatchFetchMode BatchFetchMode { get; set; }
        /// <summary>Set to read with an update lock; the stand-in runs one caller at a time.</summary>
        public bool IsUpdLock { get; set; }

        public EntityMap EntityMap { get; private set; }
        /// <summary>Set to read without the user's data-access filter; the stand-in has none.</summary>
        public bool IsGetNoDataAccess { get; set; }
        /// <summary>Set to read the entity through its view; the stand-in reads the same rows.</summary>
        public bool IsGetView { get; set; }

        IEnumerable<EntityObject> All()
        {
            return HostData.Entity(EntityMap.EntityID).Rows.ToList().Select(r => context.Wrap(EntityMap.EntityID, r)).Where(eo => !eo.Deleted);
        }

        public EntityObjectList Find(string filter, params object[] args)
        {
            return FindAllObjects().Find(filter, args);
        }

        public EntityObjectList Find(Qualifier qualifier)
        {
            return Find(new FetchSpecification(EntityMap) { Qualifier = qualifier });
        }

        /// <summary>The rows the qualifier takes, in the order of the sort properties, at most FetchLimit of them when it is set.</summary>
        public EntityObjectList Find(FetchSpecification spec)
        {
            var list = new EntityObjectList();
            list.AddRange(All().Where(eo => spec.Qualifier == null || spec.Qualifier.Test(eo.Current())));
            for (int i = spec.SortProperties.Count - 1; i >= 0; i--)
            {
                string column = spec.SortProperties[i];
                int sign = spec.Descending[i] ? -1 : 1;
                var sorted = list.OrderBy(eo => eo.GetProperty(column) ?? "", Comparer<object>.Create((a, b) => sign * Filter.Compare(a, b))).ToList();
                list.Clear();
                list.AddRange(sorted);
            }
            if (spec.FetchLimit > 0 && list.Count > spec.FetchLimit) list.RemoveRange(spec.FetchLimit, list.Count - spec.FetchLimit);
            return list;
        }

        public EntityObjectList FindAllObjects()
        {
            var list = new EntityObjectList();
            list.AddRange(All());
            return list;
        }

        public EntityObject FindFirst(string filter, params object[] args)
        {
            return Find(filter, args).FirstOrDefault();
        }

        public EntityObject FindFirst(Qualifier qualifier)
        {
            return Find(qualifier).FirstOrDefault();
        }

        public EntityObject FindObject(object id)
        {
            if (id == null || id is DBNull) return null;
            int key = Convert.ToInt32(id);
            return All().FirstOrDefault(eo => eo.PrimaryKeyValue == key);
        }

        /// <summary>A new row with the next ID: each other column the entity's rows have starts at its type's default, or at the default the entity's defaults give it, as the table's defaults give it.</summary>
        public EntityObject CreateObject()
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in HostData.Entity(EntityMap.EntityID).Rows.SelectMany(r => r))
                if (!row.ContainsKey(cell.Key) || row[cell.Key] == null)
                    row[cell.Key] = cell.Value == null || !cell.Value.GetType().IsValueType || cell.Value is DateTime ? null : Activator.CreateInstance(cell.Value.GetType());
            // A column whose metadata row (entity 2279431) gives a DefaultValue starts with it, as the table's default does.
            foreach (var col in HostData.Entity(Jallevex.MetaData.DataEntityCol.MetaEntityID).Rows)
                if (col.TryGetValue("DataEntityID", out object owner) && owner != null && Convert.ToInt32(owner) == EntityMap.EntityID
                    && col.TryGetValue("DefaultValue", out object dflt) && dflt != null && col.TryGetValue("FieldName", out object field) && field != null)
                    row[(string)field] = dflt;
            // An entity's defaults (the data file's "defaults") give a column the value its table starts it with.
            foreach (var d in HostData.Entity(EntityMap.EntityID).Defaults) row[d.Key] = d.Value;
            // The ID is given at once, as the platform does, so that rows created together can point at each other before the save.
            row["ID"] = HostData.Entity(EntityMap.EntityID).NextID();
            EntityObject eo = context.Typed(EntityMap.EntityID, row);
            eo.IsNew = true;
            context.Track(eo);
            return eo;
        }
    }

    public class FetchSpecification
    {
        public FetchSpecification() { }
        public FetchSpecification(EntityMap map) { EntityMap = map; }
        /// <summary>The entity the specification reads; the factory that finds with it decides.</summary>
        public EntityMap EntityMap { get; set; }
        public Qualifier Qualifier { get; set; }
        /// <summary>Set to read without the user's data-access filter; the stand-in has none.</summary>
        public bool IsGetNoDataAccess { get; set; }
        /// <summary>At most this many rows; 0 for all.</summary>
        public int FetchLimit { get; set; }
        internal readonly List<string> SortProperties = new List<string>();
        internal readonly List<bool> Descending = new List<bool>();

        public void AddSortProperty(string column, SortDirection direction)
        {
            SortProperties.Add(column);
            Descending.Add(IsDescending(direction));
        }

        /// <summary>Ascending unless told otherwise.</summary>
        public void AddSortProperty(string column)
        {
            AddSortProperty(column, SortDirection.ASC);
        }

        internal static bool IsDescending(SortDirection direction)
        {
            return direction == SortDirection.Desc || direction == SortDirection.DESC || direction == SortDirection.Descending || direction == SortDirection.DESCENDING;
        }
    }

    public class NativeQueryCommand
    {
        public string CommandText { get; set; }
        /// <summary>The name of the command's table in a data set of several commands.</summary>
        public string DataTableName { get; set; }
    }
}

namespace Jallevex.DAL
{
    using Jallevex.Core;

    public abstract class NativeQuery : INativeQuery
    {
        public abstract DataTable GetDataTable(string connectionString, NativeQueryCommand command);

        /// <summary>The same query, whether or not the platform runs it inside its transaction.</summary>
        public DataTable GetDataTable(string connectionString, NativeQueryCommand command, bool inTransaction)
        {
            return GetDataTable(connectionString, command);
        }
        public abstract int ExecuteNonQuery(string connectionString, NativeQueryCommand command);
        public abstract object ExecuteScalar(string connectionString, NativeQueryCommand command);
    }

    public class SqlNativeQuery : NativeQuery
    {
        /// <summary>Keeps the statement and builds its result from the first matching query entry of the host store; an entry with an error refuses it.</summary>
        internal static DataTable Answer(NativeQueryCommand command)
        {
            return Answer(command.CommandText, null);
        }

        /// <summary>Keeps the statement with its parameters and builds its result from the first matching query entry of the host store; an entry's error refuses it.</summary>
        public static DataTable Answer(string text, IDictionary<string, object> parameters)
        {
            QueryAnswer answer = HostData.Answer(text, parameters);
            if (answer != null && answer.Error != null) throw new Exception(answer.Error);
            DataTable dt = ToTable(answer == null ? new List<Dictionary<string, object>>() : answer.Rows);
            if (answer != null)
                foreach (string column in answer.Columns)
                    if (!dt.Columns.Contains(column)) dt.Columns.Add(column, typeof(string));
            return dt;
        }

        public static DataTable ToTable(List<Dictionary<string, object>> rows)
        {
            var dt = new DataTable();
            foreach (var row in rows)
                foreach (var cell in row)
                    if (!dt.Columns.Contains(cell.Key))
                        dt.Columns.Add(cell.Key, rows.Select(r => r.TryGetValue(cell.Key, out object v) ? v : null).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string));
            foreach (var row in rows)
            {
                DataRow dr = dt.NewRow();
                foreach (var cell in row) dr[cell.Key] = cell.Value ?? DBNull.Value;
                dt.Rows.Add(dr);
            }
            return dt;
        }

        public override DataTable GetDataTable(string connectionString, NativeQueryCommand command)
        {
            return Answer(command);
        }

        /// <summary>The first value of the first row the matching query entry gives; null when there is none.</summary>
        public override object ExecuteScalar(string connectionString, NativeQueryCommand command)
        {
            DataTable dt = Answer(command);
            return dt.Rows.Count == 0 || dt.Columns.Count == 0 ? null : dt.Rows[0][0];
        }

        /// <summary>Returns the count of rows the matching query entry gives; no entry gives 0.</summary>
        public override int ExecuteNonQuery(string connectionString, NativeQueryCommand command)
        {
            return Answer(command).Rows.Count;
        }
    }
}

namespace Jallevex.Core.IO
{
    using Jallevex.Core;
    using Jallevex.DAL;

    public static class Common
    {
        /// <summary>Runs a query on the context's database: the store's matching query entry.</summary>
        public static DataTable GetData(ObjectContext context, string sql)
        {
            return new SqlNativeQuery().GetDataTable(context.ConnectionString, new NativeQueryCommand { CommandText = sql });
        }
    }
}
