// Stand-in for the host platform's business-logic runtime (Jallevex.Runtime.BusiLogic,
// Jallevex.DAL): the base class the platform gives a Context and calls on save, approve and
// delete, and the external-command hook it calls on bills.
using System;
using Jallevex.Core;

namespace Jallevex.Runtime.BusiLogic
{
    public class RuntimeBusiLogic
    {
        public ObjectContext Context { get; set; }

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
        /// <summary>A context on the account set's database as the administrator (user 1); null when there is no such account set.</summary>
        public static ObjectContext ObjContext(string actsetID)
        {
            string connection = new Jallevex.BaseSystem.BaseInfo.PropsStr.PropsStr().GetActSetPropsStr("", Convert.ToInt32(actsetID));
            if (connection == "") return null;
            return new ObjectContext(new SqlDataStore()) { ConnectionString = new Jallevex.Common.Base.EncryptTripleDes().Encrypt(connection + "\u000B1") };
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
