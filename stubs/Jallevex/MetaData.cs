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
    }

    public class MetaData_EntityBase
    {
        public string Name { get; set; }
    }
}
