// Stand-in for the host platform's entity metadata (Jallevex.MetaData): the rows of entity 10
// describe the entities, those of entity 2279431 their columns (DataEntityID, FieldName,
// DataTypeID), and a column's metadata carries its name.
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;

namespace Jallevex.MetaData
{
    public class DataEntity : EntityObject
    {
        internal const int MetaEntityID = 10;

        internal DataEntity(ObjectContext context, Dictionary<string, object> row) : base(context, MetaEntityID, row, false) { }

        public string TableName { get { return (string)GetProperty("TableName"); } }
        /// <summary>The ID of the entity this row describes.</summary>
        public int EntityID { get { return (int)PrimaryKeyValue; } }

        public object GetDataEntityCol(string name)
        {
            return new EntityMap(EntityID).GetDataEntityCol(name);
        }

        /// <summary>The entity's column rows (entity 2279431, by DataEntityID).</summary>
        public DataEntityColList DataEntityCol
        {
            get
            {
                var list = new DataEntityColList();
                list.AddRange(EntityObjectFactory.GetInstance(Context, MetaData.DataEntityCol.MetaEntityID).Find("DataEntityID={0}", EntityID).Cast<DataEntityCol>());
                return list;
            }
        }
    }

    /// <summary>A column of an entity: its field name and data type.</summary>
    public class DataEntityCol : EntityObject
    {
        internal const int MetaEntityID = 2279431;

        internal DataEntityCol(ObjectContext context, Dictionary<string, object> row) : base(context, MetaEntityID, row, false) { }

        public string FieldName { get { return (string)GetProperty("FieldName"); } }
    }

    public class DataEntityColList : List<DataEntityCol>
    {
        public DataEntityCol FindFirst(string filter, params object[] args)
        {
            var list = new EntityObjectList();
            list.AddRange(this);
            return (DataEntityCol)list.FindFirst(filter, args);
        }
    }

    /// <summary>Reads the entity metadata rows (entity 10).</summary>
    public class DataEntityFactory : DataEntityFactoryBase
    {
        public DataEntityFactory(ObjectContext context) : base(context) { }
    }

    /// <summary>Reads the column metadata rows (entity 2279431).</summary>
    public class DataEntityColFactory
    {
        readonly ObjectContext context;
        public DataEntityColFactory(ObjectContext context) { this.context = context; }

        public DataEntityCol FindObject(object id)
        {
            return (DataEntityCol)EntityObjectFactory.GetInstance(context, DataEntityCol.MetaEntityID).FindObject(id);
        }
    }

    public class MetaData_EntityBase
    {
        public string Name { get; set; }
    }
}
