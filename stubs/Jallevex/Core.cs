// Stand-in for the host platform's ORM and SQL layer (Jallevex.Core): entity objects work on the
// rows of the host store (Jallevex.Host.HostData); SQL is not executed, it is kept and answered
// from the store's query entries.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.Core.Qualifiers;
using Jallevex.Host;

namespace Jallevex.Core
{
    public class SqlDataStore
    {
    }

    public class ObjectContext
    {
        readonly Dictionary<IDictionary<string, object>, EntityObject> loaded = new Dictionary<IDictionary<string, object>, EntityObject>();
        readonly List<EntityObject> pending = new List<EntityObject>();

        public ObjectContext() { }
        public ObjectContext(SqlDataStore store) { }

        public string ConnectionString { get; set; }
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
                loaded[row] = eo = entityID == Jallevex.MetaData.DataEntity.MetaEntityID
                    ? new Jallevex.MetaData.DataEntity(this, row) : new EntityObject(this, entityID, row, false);
            return eo;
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
                    if (!eo.IsNew) { table.Rows.Remove(eo.Row); HostData.Changes.Add(eo.EntityMap.EntityID + "/" + eo.PrimaryKeyValue + " deleted"); }
                    continue;
                }
                if (eo.IsNew)
                {
                    if (!eo.Row.ContainsKey("ID") || eo.Row["ID"] == null || Convert.ToInt32(eo.Row["ID"]) == 0) eo.Row["ID"] = table.NextID();
                    table.Rows.Add(eo.Row);
                    loaded[eo.Row] = eo;
                }
                foreach (var change in eo.Changes) eo.Row[change.Key] = change.Value;
                HostData.Changes.Add(eo.EntityMap.EntityID + "/" + eo.PrimaryKeyValue + (eo.IsNew ? " added: " : " changed: ") + string.Join(", ", eo.Changes.Select(c => c.Key + "=" + c.Value)));
                eo.Changes.Clear();
                eo.IsNew = false;
            }
            pending.Clear();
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

        public DataSet GetDataSetFromDataStore(NativeQueryCommand command)
        {
            var ds = new DataSet();
            ds.Tables.Add(SqlNativeQuery.Answer(command));
            return ds;
        }
    }

    public class EntityMap
    {
        public EntityMap(int entityID) { EntityID = entityID; }
        public int EntityID { get; private set; }
        public string TableName { get { return HostData.Entity(EntityID).Table; } }

        /// <summary>The column's metadata, or null when no row of the entity has the column.</summary>
        public object GetDataEntityCol(string name)
        {
            string column = HostData.Entity(EntityID).Rows.SelectMany(r => r.Keys).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            return column == null ? null : new Jallevex.MetaData.MetaData_EntityBase { Name = column };
        }
    }

    public static class Toolkit
    {
        /// <summary>The platform's empty date.</summary>
        public static DateTime GetDateTimeDefaultValue()
        {
            return new DateTime(1900, 1, 1);
        }
    }

    public static class JallevexOperationLog
    {
        /// <summary>Loads the operation-log settings for the context; the stand-in keeps none.</summary>
        public static void LoadOperationLogConfig(NativeQuery query, ObjectContext context)
        {
        }
    }

    /// <summary>Entity IDs of the platform's business objects.</summary>
    public enum BizObjectEntity
    {
        CustomerType = 2279001
    }

    public class EntityObject
    {
        internal readonly Dictionary<string, object> Row;
        internal readonly Dictionary<string, object> Changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal bool IsNew;
        internal bool Deleted;

        internal EntityObject(ObjectContext context, int entityID, Dictionary<string, object> row, bool isNew)
        {
            Context = context;
            EntityMap = new EntityMap(entityID);
            Row = row;
            IsNew = isNew;
        }

        public ObjectContext Context { get; private set; }
        public EntityMap EntityMap { get; private set; }

        public int PrimaryKeyValue
        {
            get { object id = GetProperty("ID"); return id == null ? 0 : Convert.ToInt32(id); }
        }

        public object GetProperty(string name)
        {
            if (Changes.TryGetValue(name, out object v)) return v;
            return Row.TryGetValue(name, out v) ? v : null;
        }

        public void SetProperty(string name, object value)
        {
            Changes[name] = value is DBNull ? null : value;
            Context.Track(this);
        }

        /// <summary>Follows the entity's relations: the row of the related entity that the property's value names.</summary>
        public EntityObject GetRelatedObject(string name)
        {
            object id = GetProperty(name);
            if (id == null || !HostData.Entity(EntityMap.EntityID).Relations.TryGetValue(name, out int related)) return null;
            return EntityObjectFactory.GetInstance(Context, related).FindObject(Convert.ToInt32(id));
        }

        /// <summary>The rows of the child entity whose linking column holds this row's ID.</summary>
        public EntityObjectList GetChildEntityObjects(int childEntityID)
        {
            if (!HostData.Entity(EntityMap.EntityID).Children.TryGetValue(childEntityID, out string column))
                return new EntityObjectList();
            return EntityObjectFactory.GetInstance(Context, childEntityID).Find(column + "={0}", PrimaryKeyValue);
        }

        /// <summary>The bill's number, as the platform shows the object.</summary>
        public override string ToString()
        {
            return Convert.ToString(GetProperty("Number") ?? PrimaryKeyValue);
        }

        internal Dictionary<string, object> Current()
        {
            var row = new Dictionary<string, object>(Row, StringComparer.OrdinalIgnoreCase);
            foreach (var c in Changes) row[c.Key] = c.Value;
            return row;
        }
    }

    public class EntityObjectList : List<EntityObject>
    {
    }

    public class EntityObjectFactory
    {
        readonly ObjectContext context;

        EntityObjectFactory(ObjectContext context, int entityID)
        {
            this.context = context;
            EntityMap = new EntityMap(entityID);
        }

        public static EntityObjectFactory GetInstance(ObjectContext context, int entityID)
        {
            return new EntityObjectFactory(context, entityID);
        }

        public EntityMap EntityMap { get; private set; }
        /// <summary>Set to read without the user's data-access filter; the stand-in has none.</summary>
        public bool IsGetNoDataAccess { get; set; }

        IEnumerable<EntityObject> All()
        {
            return HostData.Entity(EntityMap.EntityID).Rows.ToList().Select(r => context.Wrap(EntityMap.EntityID, r)).Where(eo => !eo.Deleted);
        }

        public EntityObjectList Find(string filter, params object[] args)
        {
            var list = new EntityObjectList();
            var columns = new HashSet<string>(HostData.Entity(EntityMap.EntityID).Rows.SelectMany(r => r.Keys), StringComparer.OrdinalIgnoreCase);
            var test = new Filter(filter, args);
            list.AddRange(All().Where(eo => string.IsNullOrWhiteSpace(filter) || test.Test(eo.Current(), columns)));
            return list;
        }

        public EntityObjectList Find(FetchSpecification spec)
        {
            var list = new EntityObjectList();
            list.AddRange(All().Where(eo => spec.Qualifier == null || spec.Qualifier.Test(eo.Current())));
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

        public EntityObject FindObject(int id)
        {
            return All().FirstOrDefault(eo => eo.PrimaryKeyValue == id);
        }

        /// <summary>A new row: each column the entity's rows have starts at its type's default, as the table's defaults give it.</summary>
        public EntityObject CreateObject()
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in HostData.Entity(EntityMap.EntityID).Rows.SelectMany(r => r))
                if (!row.ContainsKey(cell.Key) || row[cell.Key] == null)
                    row[cell.Key] = cell.Value == null || cell.Value is string || cell.Value is DateTime ? null : Activator.CreateInstance(cell.Value.GetType());
            row.Remove("ID");
            var eo = new EntityObject(context, EntityMap.EntityID, row, true);
            context.Track(eo);
            return eo;
        }
    }

    public class FetchSpecification
    {
        public FetchSpecification(EntityMap map) { }
        public Qualifier Qualifier { get; set; }
    }

    public class NativeQueryCommand
    {
        public string CommandText { get; set; }
    }

    public interface INativeQuery
    {
        DataTable GetDataTable(string connectionString, NativeQueryCommand command);
        int ExecuteNonQuery(string connectionString, NativeQueryCommand command);
    }

    public abstract class NativeQuery : INativeQuery
    {
        public abstract DataTable GetDataTable(string connectionString, NativeQueryCommand command);
        public abstract int ExecuteNonQuery(string connectionString, NativeQueryCommand command);
    }

    public class SqlNativeQuery : NativeQuery
    {
        /// <summary>Keeps the statement and builds its result from the first matching query entry of the host store.</summary>
        internal static DataTable Answer(NativeQueryCommand command)
        {
            QueryAnswer answer = HostData.Answer(command.CommandText);
            return ToTable(answer == null ? new List<Dictionary<string, object>>() : answer.Rows);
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

        /// <summary>Returns the count of rows the matching query entry gives; no entry gives 0.</summary>
        public override int ExecuteNonQuery(string connectionString, NativeQueryCommand command)
        {
            return Answer(command).Rows.Count;
        }
    }
}
