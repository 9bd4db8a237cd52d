// Stand-in for the host's SMS sender (assembly Jallevex.WorkflowSMS, class
// Jallevex.Workflow.SMS.SMSSentor), which the plug-in creates by assembly and type name for an
// account set's database: each message is kept in the statements ("SMSSentor.SendSms PHONE USER:
// TEXT"); a store query entry for that statement with an error makes the send fail with that
// text. The host's assemblies are this one assembly here, so a load of a host assembly by name
// (Jallevex.WorkflowSMS, ...) that finds no file of that name gets this assembly.
using System;
using System.Linq;
using System.Reflection;
using Jallevex.Host;

namespace Jallevex.Common
{
    /// <summary>The platform's SMS sender.</summary>
    public interface IWorkflowSMS
    {
        void SendSms(int smsType, string phone, string content, int userID);
    }
}

namespace Jallevex.Workflow.SMS
{
    public class SMSSentor : Jallevex.Common.IWorkflowSMS
    {
        /// <summary>The sender of the account set whose database the GUID names.</summary>
        public SMSSentor(Guid databaseGuid)
        {
        }

        public void SendSms(int smsType, string phone, string content, int userID)
        {
            QueryAnswer answer = HostData.Answer("SMSSentor.SendSms " + phone + " " + userID + ": " + content);
            if (answer != null && answer.Error != null) throw new InvalidOperationException(answer.Error);
        }
    }
}

namespace Jallevex.Host
{
    /// <summary>The host's assemblies by name: a Jallevex.* assembly that is not found as a file is this one.</summary>
    public static class HostAssemblies
    {
        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                return name.StartsWith("Jallevex.") && name != "Jallevex.ExtendPort.Data" ? typeof(HostData).Assembly : null;
            };
        }
    }
}
