// Stand-in for the host platform's business-logic runtime (Jallevex.Runtime.BusiLogic,
// Jallevex.DAL): the base class the platform gives a Context and calls on save, approve and
// delete, and the external-command hook it calls on bills.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jallevex.Core;
using Jallevex.DAL;

namespace Jallevex.Runtime.BusiLogic
{
    public class RuntimeBusiLogic
    {
        public ObjectContext Context { get; set; }

        /// <summary>The class's own log: logs/&lt;class name&gt;.log under the base directory.</summary>
        protected BusiLogicLog log { get { return new BusiLogicLog(GetType().Name); } }

        /// <summary>Creates the class of the named assembly in this process, as the platform does, with this object's Context.</summary>
        public object CreateInstance(string dllName, string typeName)
        {
            return RemoteObjects.Create(dllName, typeName, Context);
        }

        /// <summary>The value, or the default when it is null or DBNull.</summary>
        public object IsNull(object value, object defaultValue)
        {
            return value == null || value is DBNull ? defaultValue : value;
        }

        /// <summary>Runs SQL on the context's database.</summary>
        public NativeQueryProxy NativeQueryProxy { get { return Context == null ? null : new NativeQueryProxy(Context); } }

        /// <summary>The platform's closed-period check for a bill date; the stand-in keeps no closed periods, so the date stands.</summary>
        public static void CloseAccountCheck(ObjectContext context, int orgID, ref DateTime date, int moduleType, string systemName)
        {
        }

        /// <summary>Called by the platform before a bill is saved; false refuses the save with strMessage.</summary>
        public virtual bool SaveValidate(EntityObject eo, ref string strMessage)
        {
            return true;
        }

        /// <summary>Called by the platform on approve (IsCheck true) and un-approve (false).</summary>
        protected virtual bool CheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            return true;
        }

        /// <summary>Called by the platform before a bill is deleted.</summary>
        protected virtual bool DeleteValidate(EntityObject eo, ref string strMessage)
        {
            return true;
        }

        /// <summary>The platform's entry for the approve check, which it reaches from outside the class.</summary>
        public bool RunCheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            return CheckValidate(eo, IsCheck, ref strMessage);
        }

        /// <summary>The platform's entry for the delete check.</summary>
        public bool RunDeleteValidate(EntityObject eo, ref string strMessage)
        {
            return DeleteValidate(eo, ref strMessage);
        }
    }

    /// <summary>Runs SQL on a context's database, as the host's SQL does.</summary>
    public class NativeQueryProxy
    {
        readonly ObjectContext context;
        public NativeQueryProxy(ObjectContext context) { this.context = context; }

        public int ExecuteNonQuery(NativeQueryCommand command)
        {
            return new SqlNativeQuery().ExecuteNonQuery(context.ConnectionString, command);
        }
    }

    /// <summary>The platform's own helpers.</summary>
    public static class BaseFunc
    {
        /// <summary>Runs a query on the context's database: the store's matching query entry.</summary>
        public static System.Data.DataTable GetData(ObjectContext context, string sql)
        {
            return new SqlNativeQuery().GetDataTable(context.ConnectionString, new NativeQueryCommand { CommandText = sql });
        }

        /// <summary>A context on the account set's database as the administrator (user 1); null when there is no such account set.</summary>
        public static ObjectContext ObjContext(string actsetID)
        {
            string connection = new Jallevex.BaseSystem.BaseInfo.PropsStr.PropsStr().GetActSetPropsStr("", Convert.ToInt32(actsetID));
            if (connection == "") return null;
            return new ObjectContext(new SqlDataStore()) { ConnectionString = new Jallevex.Common.Base.EncryptTripleDes().Encrypt(connection + "\u000B1") };
        }
    }

    /// <summary>The platform's calls into its own and its plug-ins' assemblies, all in one process.</summary>
    public static class RemoteObjects
    {
        /// <summary>The class from an assembly already loaded (the host's stand-in holds the host's classes), else from the named file in the base directory.</summary>
        public static object Create(string dllName, string typeName, ObjectContext context)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllName)).GetType(typeName, true);
            object target = Activator.CreateInstance(type);
            PropertyInfo property = type.GetProperty("Context");
            if (property != null && property.CanWrite) property.SetValue(target, context);
            return target;
        }

        /// <summary>Calls the object's public method of that name taking that many arguments.</summary>
        public static object Invoke(this object target, string method, params object[] args)
        {
            args = args ?? new object[0];
            MethodInfo m = target.GetType().GetMethods().First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }

    /// <summary>Called by the platform on a bill's commands; an empty string allows it, any other text is the error.</summary>
    public interface IExternalCmd
    {
        string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl);
    }
}

namespace Jallevex.DAL
{
    /// <summary>Marks a business-logic class whose calls the platform runs outside a transaction.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ForbidTransactionAttribute : Attribute
    {
    }
}

namespace Jallevex.BaseSystem.BaseInfo
{
    using Jallevex.Core;

    public static class BaseFunc
    {
        /// <summary>Whether the entity's table is split by year, with the year and modulus of its parts; the stand-in's tables are whole.</summary>
        public static bool IsSplitTable(ObjectContext context, int entityID, ref int year, ref int mod)
        {
            return false;
        }
    }
}
