// The start: JallevexHost.exe DATA.json KIND CLASS [ARGS...] loads the data into the host store,
// starts the SQL Server stand-in and the outside servers' stand-ins on 127.0.0.1 (ports: settings
// SqlServerPort and ServicesPort), calls the plug-in's class the way the platform does, and prints what the call returned, the
// statements and the changed rows.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json;

namespace JallevexHost
{
    public static class Program
    {
        const string Usage = "usage: JallevexHost DATA.json timer CLASS ACTSET...\n" +
                             "       JallevexHost DATA.json cmd CLASS ENTITYID BILLID CMDTYPE [WEBURL]\n" +
                             "       JallevexHost DATA.json call CLASS METHOD [JSON-ARGS...]\n" +
                             "       JallevexHost DATA.json validate CLASS save|approve|unapprove|delete ENTITYID BILLID\n" +
                             "       JallevexHost DATA.json export CLASS TEMPLATEID ORGID | cancel VOUCHERID...\n" +
                             "       JallevexHost DATA.json login CLASS USERNAME PASSWORD";

        public static int Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine(Usage); return 2; }
            HostData.Load(args[0]);
            using (new SqlServerStandIn.TdsServer(int.Parse(ConfigurationManager.AppSettings["SqlServerPort"])))
            using (ServiceStandIns.ServiceHost services = OutsideSystems.Start(int.Parse(ConfigurationManager.AppSettings["ServicesPort"])))
            try
            {
                object result = Run(new Platform(), args[1], args[2], args.Skip(3).ToArray());
                Settle(services);
                Console.WriteLine("result: " + (result == null ? "(none)" : result is string text ? (text == "" ? "\"\"" : text) : JsonConvert.SerializeObject(result)));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed: " + (ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
                return 1;
            }
            finally
            {
                Report(Console.Out, services);
            }
        }

        public static object Run(Platform platform, string kind, string className, string[] rest)
        {
            switch (kind)
            {
                case "timer": return platform.Timer(className, rest.Select(int.Parse).ToList());
                case "cmd": return platform.Cmd(className, int.Parse(rest[0]), int.Parse(rest[1]), int.Parse(rest[2]), rest.Length > 3 ? rest[3] : "");
                case "call": return platform.Call(className, rest[0], rest.Skip(1).ToArray());
                case "validate": return platform.Validate(className, rest[0], int.Parse(rest[1]), int.Parse(rest[2]));
                case "export": return platform.Export(className, rest);
                case "login": return platform.Login(className, rest[0], rest[1]);
            }
            throw new ArgumentException(Usage);
        }

        /// <summary>
        /// The platform keeps running after a call returns, so work the call left on its own threads
        /// goes on; the start waits until that has gone quiet (no statement, changed row or request
        /// for a second) before it reports and stops the stand-ins.
        /// </summary>
        static void Settle(ServiceStandIns.ServiceHost services)
        {
            int seen;
            do
            {
                lock (services.Requests) seen = HostData.Statements.Count + HostData.Changes.Count + services.Requests.Count;
                System.Threading.Thread.Sleep(1000);
            }
            while (seen != HostData.Statements.Count + HostData.Changes.Count + services.Requests.Count);
        }

        public static void Report(TextWriter output, ServiceStandIns.ServiceHost services)
        {
            output.WriteLine("statements: " + HostData.Statements.Count);
            foreach (var st in HostData.Statements) output.WriteLine("  " + st);
            output.WriteLine("changed rows: " + HostData.Changes.Count);
            foreach (var c in HostData.Changes) output.WriteLine("  " + c);
            lock (services.Requests)
            {
                output.WriteLine("requests to the outside systems: " + services.Requests.Count);
                foreach (var r in services.Requests)
                {
                    string reply = System.Text.RegularExpressions.Regex.Replace(r.Reply ?? "", @"\s+", " ");
                    output.WriteLine("  " + r.System + " " + r.Path + " -> " + r.Status + " " + (reply.Length > 300 ? reply.Substring(0, 300) + "..." : reply));
                }
            }
        }
    }
}
