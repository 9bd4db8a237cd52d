// Stand-in for the host ORM's qualifiers (Jallevex.Core.Qualifiers): conditions tested in memory
// on the rows of the host store.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;

namespace Jallevex.Core.Qualifiers
{
    public abstract class Qualifier
    {
        public abstract bool Test(IDictionary<string, object> row);
    }

    public abstract class Predicate
    {
        protected Predicate(string op, object value) { Operator = op; Value = value; }
        public string Operator { get; private set; }
        public object Value { get; private set; }
    }

    public class EqualsPredicate : Predicate
    {
        public EqualsPredicate(object value) : base("=", value) { }
    }

    public class NotEqualPredicate : Predicate
    {
        public NotEqualPredicate(object value) : base("<>", value) { }
    }

    public class ColumnQualifier : Qualifier
    {
        readonly string column;
        readonly Predicate predicate;

        public ColumnQualifier(string column, Predicate predicate)
        {
            this.column = column;
            this.predicate = predicate;
        }

        public ColumnQualifier(string column, CompareRelation relation, object value)
            : this(column, new EqualsPredicate(value))
        {
        }

        public override bool Test(IDictionary<string, object> row)
        {
            row.TryGetValue(column, out object value);
            return Filter.Apply(predicate.Operator, value, predicate.Value);
        }
    }

    public enum CompareRelation
    {
        Equal,
        EQ
    }

    /// <summary>The column's value is one of the values.</summary>
    public class InValuesQualifier : Qualifier
    {
        readonly string column;
        readonly IEnumerable values;

        public InValuesQualifier(string column, IEnumerable values)
        {
            this.column = column;
            this.values = values;
        }

        public override bool Test(IDictionary<string, object> row)
        {
            row.TryGetValue(column, out object value);
            return values.Cast<object>().Any(v => Filter.Apply("=", value, v));
        }
    }

    /// <summary>A column of the rows of another entity.</summary>
    public class QueryField
    {
        public QueryField(string column) { Column = column; }
        public string Column { get; private set; }
    }

    /// <summary>The column's value is one of the field's values in the rows of the entity that the sub-qualifier takes.</summary>
    public class InQualifier : Qualifier
    {
        readonly string column;
        readonly EntityMap map;
        readonly QueryField field;
        readonly Qualifier sub;

        public InQualifier(string column, EntityMap map, QueryField field, Qualifier sub)
        {
            this.column = column;
            this.map = map;
            this.field = field;
            this.sub = sub;
        }

        public override bool Test(IDictionary<string, object> row)
        {
            row.TryGetValue(column, out object value);
            return HostData.Entity(map.EntityID).Rows.Where(r => sub == null || sub.Test(r))
                .Any(r => r.TryGetValue(field.Column, out object v) && Filter.Apply("=", value, v));
        }
    }

    public class AndQualifier : Qualifier
    {
        readonly Qualifier[] parts;
        public AndQualifier(params Qualifier[] parts) { this.parts = parts; }
        public override bool Test(IDictionary<string, object> row) { return parts.All(p => p.Test(row)); }
    }

    public class OrQualifier : Qualifier
    {
        readonly Qualifier[] parts;
        public OrQualifier(params Qualifier[] parts) { this.parts = parts; }
        public override bool Test(IDictionary<string, object> row) { return parts.Any(p => p.Test(row)); }
    }
}
