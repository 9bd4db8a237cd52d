// Stand-in for the host platform's own calls into the plug-in: it creates the plug-in's class by
// its full name, gives a business-logic class its Context, calls it the way the platform does,
// and saves the context afterwards as the platform commits its work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Host;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;

namespace JallevexHost
{
    public class Platform
    {
        public const string PluginAssembly = "Jallevex.ExtendPort.Data.dll";

        public ObjectContext Context { get; private set; }

        /// <summary>
        /// The platform is a server process, which lets its code hold many connections to one
        /// host at a time (as ASP.NET's process model does), not the two of a desktop program.
        /// </summary>
        static Platform()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 48;
            // The platform's web application resolves a framework assembly whatever the case of the
            // name a plug-in gives it; Mono's compiler takes the name as written (the mall's WSDL
            // proxy references System.XML.dll), so the private bin path holds it under that name.
            string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
            Directory.CreateDirectory(bin);
            string named = Path.Combine(bin, "System.XML.dll");
            if (!File.Exists(named)) File.Copy(typeof(System.Xml.XmlDocument).Assembly.Location, named);
            AppDomain.CurrentDomain.AppendPrivatePath(bin);
        }

        public Platform()
        {
            // The platform runs as a web application, whose outgoing connections per server ASP.NET raises well above .NET's default of 2.
            System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(System.Net.ServicePointManager.DefaultConnectionLimit, 48);
            // The platform's own context, as user 1; its connection string is kept encrypted with the user after char 11.
            Context = new ObjectContext { ConnectionString = new Jallevex.Common.Base.EncryptTripleDes().Encrypt("host\u000B1") };
        }

        /// <summary>Creates the plug-in's class by its full name and gives a business-logic class the context.</summary>
        public object Create(string className)
        {
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginAssembly));
            Type type = plugin.GetType(className, true);
            object instance = Activator.CreateInstance(type, true);
            if (instance is RuntimeBusiLogic rbl) rbl.Context = Context;
            return instance;
        }

        public EntityObject Bill(int entityID, int billID)
        {
            EntityObject eo = EntityObjectFactory.GetInstance(Context, entityID).FindObject(billID);
            if (eo == null) throw new ArgumentException("no row " + billID + " in entity " + entityID);
            return eo;
        }

        /// <summary>The scheduled run: PlayFunction with the account sets.</summary>
        public object Timer(string className, List<int> actsets)
        {
            ((ITimerService)Create(className)).PlayFunction(actsets);
            return null;
        }

        /// <summary>A bill's external command; the platform saves the bill's work when the command allows it (empty text).</summary>
        public string Cmd(string className, int entityID, int billID, int cmdType, string webUrl)
        {
            var cmd = (IExternalCmd)Create(className);
            // The platform hands the bill twice: as saved, and as its client holds it; here both are the stored row.
            EntityObject eo = Bill(entityID, billID);
            string result = cmd.CallExternalCmd(eo, eo, cmdType, webUrl);
            if (string.IsNullOrEmpty(result)) Context.SaveChanges(); else Context.RejectChanges();
            return result;
        }

        /// <summary>
        /// A public method that the platform's client calls, with its arguments given as JSON; a
        /// static class's method is called without an instance, a parameter of type
        /// ObjectContext takes the platform's context instead of an argument, a parameter of type
        /// EntityObject takes [ENTITYID, BILLID] (that stored row), and an out parameter takes no
        /// argument: the result then holds the return value and each out parameter by name.
        /// </summary>
        public object Call(string className, string method, string[] jsonArgs)
        {
            Type type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginAssembly)).GetType(className, true);
            object instance = type.IsAbstract && type.IsSealed ? null : Create(className);
            // Of the overloads with as many parameters, the first whose parameter types the arguments read as, those without out parameters first.
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == method && m.GetParameters().Count(p => p.ParameterType != typeof(ObjectContext) && !p.IsOut) == jsonArgs.Length)
                .OrderBy(m => m.GetParameters().Count(p => p.IsOut)))
            {
                object[] args;
                int next = 0;
                try { args = mi.GetParameters().Select(p => p.ParameterType == typeof(ObjectContext) ? Context : p.IsOut ? null : Argument(jsonArgs[next++], p.ParameterType)).ToArray(); }
                catch (JsonException) { continue; }
                // The client sends a list of bill IDs as ints; JSON reads its numbers as longs.
                foreach (ArrayList list in args.OfType<ArrayList>())
                    for (int i = 0; i < list.Count; i++) list[i] = Narrow(list[i]);
                // The client sends a table of tables; JSON reads the inner ones as objects, and numbers as longs.
                foreach (Hashtable table in args.OfType<Hashtable>()) ToTables(table);
                // The client sends a data set of typed columns; JSON reads whole numbers as longs.
                foreach (DataSet set in args.OfType<DataSet>()) ToInts(set);
                object result = mi.Invoke(mi.IsStatic ? null : instance, args);
                Context.SaveChanges();
                if (!mi.GetParameters().Any(p => p.IsOut)) return result;
                var withOut = new Dictionary<string, object> { { "result", result } };
                foreach (ParameterInfo p in mi.GetParameters().Where(p => p.IsOut)) withOut[p.Name] = args[p.Position];
                return withOut;
            }
            throw new MissingMethodException(className, method);
        }

        /// <summary>A JSON argument read as the parameter's type; an EntityObject is [ENTITYID, BILLID], the stored row.</summary>
        object Argument(string json, Type type)
        {
            if (type != typeof(EntityObject)) return JsonConvert.DeserializeObject(json, type);
            int[] key = JsonConvert.DeserializeObject<int[]>(json);
            if (key == null || key.Length != 2) throw new JsonSerializationException("an EntityObject is given as [ENTITYID, BILLID]");
            return Bill(key[0], key[1]);
        }

        /// <summary>A whole number that JSON read as a long, as the int the client sends when it fits.</summary>
        static object Narrow(object value)
        {
            return value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value;
        }

        static void ToTables(Hashtable table)
        {
            foreach (object key in table.Keys.Cast<object>().ToList())
            {
                if (table[key] is Newtonsoft.Json.Linq.JObject inner) { Hashtable t = inner.ToObject<Hashtable>(); ToTables(t); table[key] = t; }
                else table[key] = Narrow(table[key]);
            }
        }

        static void ToInts(DataSet set)
        {
            foreach (DataTable table in set.Tables)
                foreach (DataColumn column in table.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(long)).ToList())
                {
                    if (table.Rows.Cast<DataRow>().Any(r => !(r[column] is DBNull) && ((long)r[column] < int.MinValue || (long)r[column] > int.MaxValue))) continue;
                    DataColumn ints = new DataColumn(column.ColumnName + "\u0001", typeof(int));
                    table.Columns.Add(ints);
                    foreach (DataRow r in table.Rows) r[ints] = r[column] is DBNull ? (object)DBNull.Value : (int)(long)r[column];
                    int ordinal = column.Ordinal;
                    table.Columns.Remove(column);
                    ints.ColumnName = column.ColumnName;
                    ints.SetOrdinal(ordinal);
                }
        }

        /// <summary>The platform's sign-in check by a plug-in (ILoginCheck): 0 lets the user in.</summary>
        public int Login(string className, string userName, string password)
        {
            return ((ILoginCheck)Create(className)).CheckUser(userName, password);
        }

        /// <summary>A voucher export plug-in as the platform's voucher export runs it: the vouchers of a template for an organisation, or the withdrawal of sent vouchers.</summary>
        public Dictionary<string, object> Export(string className, string[] args)
        {
            var export = (Jallevex.Common.Voucher.IAutoVoucherExport)Create(className);
            Dictionary<string, object> result = args[0] == "cancel"
                ? export.CancelVoucher(args.Skip(1).Select(int.Parse).ToList())
                : export.TransVoucher(int.Parse(args[0]), int.Parse(args[1]));
            Context.SaveChanges();
            return result;
        }

        /// <summary>The platform's save, approve, un-approve and delete checks on a bill; the bill is saved when the check passes.</summary>
        public string Validate(string className, string action, int entityID, int billID)
        {
            var rbl = (RuntimeBusiLogic)Create(className);
            EntityObject eo = Bill(entityID, billID);
            string message = "";
            bool ok;
            switch (action)
            {
                case "save": ok = rbl.SaveValidate(eo, ref message); break;
                case "approve": ok = rbl.RunCheckValidate(eo, true, ref message); break;
                case "unapprove": ok = rbl.RunCheckValidate(eo, false, ref message); break;
                case "delete": ok = rbl.RunDeleteValidate(eo, ref message); break;
                default: throw new ArgumentException("unknown check " + action);
            }
            if (ok) Context.SaveChanges(); else Context.RejectChanges();
            return (ok ? "passed" : "refused") + (string.IsNullOrEmpty(message) ? "" : ": " + message);
        }
    }
}
