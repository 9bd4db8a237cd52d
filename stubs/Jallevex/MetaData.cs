// Stand-in for the host platform's entity metadata (Jallevex.MetaData): the rows of entity 10
// describe the entities, and a column's metadata carries its name.
using System.Collections.Generic;
using Jallevex.Core;

namespace Jallevex.MetaData
{
    public class DataEntity : EntityObject
    {
        internal const int MetaEntityID = 10;

        internal DataEntity(ObjectContext context, Dictionary<string, object> row) : base(context, MetaEntityID, row, false) { }

        public string TableName { get { return (string)GetProperty("TableName"); } }
        /// <summary>The ID of the entity this row describes.</summary>
        public int EntityID { get { return PrimaryKeyValue; } }
    }

    /// <summary>Reads the entity metadata rows (entity 10).</summary>
    public class DataEntityFactory
    {
        readonly ObjectContext context;
        public DataEntityFactory(ObjectContext context) { this.context = context; }

        public DataEntity FindObject(object entityID)
        {
            return (DataEntity)EntityObjectFactory.GetInstance(context, DataEntity.MetaEntityID).FindObject(entityID);
        }
    }

    public class MetaData_EntityBase
    {
        public string Name { get; set; }
    }
}
