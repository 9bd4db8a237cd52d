// Stand-in for the host platform's members that the bank-statement matching, the payment-platform
// checks and the statement-file timers call: the entity classes of the bank-statement settings,
// the standard currency, the bill-number rule, the host's RSA helper (its own key pair), the
// timestamp helper of the finance module, the attachment factories and the file helper that
// compresses a file and reads an Excel workbook (.xlsx) into a data set.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Jallevex.Core;
using Jallevex.Host;

namespace Jallevex.Framework
{
    /// <summary>Entity IDs of the platform's entity classes: the settlement (bank) accounts, as src names them elsewhere, and the bank-statement settings with their settlement modes.</summary>
    public enum EntityClassType
    {
        BankAccount = 2270128,
        BankTransferConfig = 2279850,
        BankTransferMode = 2279851
    }
}

namespace Jallevex.BusinessObject
{
    /// <summary>The platform's currencies (entity 2279852, jzCurrency).</summary>
    public static class Currency
    {
        public const int CurrencyEntityID = 2279852;

        /// <summary>The ID of the currency marked IsStandard; 0 when there is none.</summary>
        public static int GetStandardCurrencyID(ObjectContext context)
        {
            EntityObject eo = EntityObjectFactory.GetInstance(context, CurrencyEntityID).FindFirst("IsStandard={0}", true);
            return eo == null ? 0 : (int)eo.PrimaryKeyValue;
        }

        /// <summary>The currency's rate to the standard currency in the month: 1 for the standard currency, else the currency's ExchangeRate (1 when it gives none).</summary>
        public static decimal GetCurrencyExchangeRate(ObjectContext context, int currencyID, int year, int period, bool latest)
        {
            EntityObject eo = EntityObjectFactory.GetInstance(context, CurrencyEntityID).FindObject(currencyID);
            if (eo == null || Convert.ToBoolean(eo.GetProperty("IsStandard") ?? false) || eo.GetProperty("ExchangeRate") == null) return 1m;
            return Convert.ToDecimal(eo.GetProperty("ExchangeRate"));
        }
    }

    /// <summary>
    /// The platform's bill-number rule: year, month and a four-digit sequence, one more than the
    /// highest number of that month the entity's rows or earlier calls of this run hold. Each call
    /// is kept in the statements ("BillWithAutoNO ENTITY YEAR PERIOD ... -> NUMBER").
    /// </summary>
    public static class BillWithAutoNO
    {
        public static string GetCurrentBillNo(ObjectContext context, int entityID, int year, int period, ref int nextNo, out bool reBuild)
        {
            return Next(entityID, year, period, "", ref nextNo, out reBuild);
        }

        /// <summary>The same number, by the numbering rule and organisation given.</summary>
        public static string GetCurrentBillNo(ObjectContext context, int entityID, int year, int period, int ruleID, ref int nextNo, out bool reBuild, string prefix, int orgID)
        {
            return Next(entityID, year, period, " rule " + ruleID + " org " + orgID, ref nextNo, out reBuild);
        }

        static string Next(int entityID, int year, int period, string detail, ref int nextNo, out bool reBuild)
        {
            string head = year.ToString("0000") + period.ToString("00");
            string call = "BillWithAutoNO " + entityID + " " + year + " " + period;
            IEnumerable<string> held = HostData.Entity(entityID).Rows.Select(r => r.TryGetValue("BillNo", out object v) ? Convert.ToString(v) : "")
                .Concat(HostData.Statements.Where(s => s.Text.StartsWith(call + " ") || s.Text.StartsWith(call + " rule")).Select(s => s.Text.Substring(s.Text.LastIndexOf(' ') + 1)));
            int last = held.Where(n => n != null && n.Length == head.Length + 4 && n.StartsWith(head) && n.Substring(head.Length).All(char.IsDigit))
                .Select(n => int.Parse(n.Substring(head.Length))).DefaultIfEmpty(0).Max();
            nextNo = last + 1;
            reBuild = false;
            string number = head + nextNo.ToString("0000");
            HostData.Statements.Add(new Statement { Text = call + detail + " -> " + number });
            return number;
        }
    }

    /// <summary>An attachment: the parent of its entries (entity 2279442, jzAccessories; the entries name it in AccessoriesID).</summary>
    public class Accessories : EntityObject
    {
        internal const int AccessoriesEntityID = 2279442;

        internal Accessories(ObjectContext context, Dictionary<string, object> row) : base(context, AccessoriesEntityID, row, false) { }
    }

    public class AccessoriesFactory
    {
        readonly ObjectContext context;
        public AccessoriesFactory(ObjectContext context) { this.context = context; }

        public Accessories CreateObject()
        {
            return (Accessories)EntityObjectFactory.GetInstance(context, Accessories.AccessoriesEntityID).CreateObject();
        }
    }

    public class AccessoriesEntryFactory
    {
        readonly ObjectContext context;
        public AccessoriesEntryFactory(ObjectContext context) { this.context = context; }

        public AccessoriesEntry CreateObject()
        {
            return (AccessoriesEntry)EntityObjectFactory.GetInstance(context, AccessoriesEntry.EntryEntityID).CreateObject();
        }

        public AccessoriesEntry FindObject(object id)
        {
            return (AccessoriesEntry)EntityObjectFactory.GetInstance(context, AccessoriesEntry.EntryEntityID).FindObject(id);
        }

        /// <summary>The rows that the specification takes, of the entity it was made for.</summary>
        public EntityObjectList Find(FetchSpecification spec)
        {
            return EntityObjectFactory.GetInstance(context, spec.EntityMap.EntityID).Find(spec);
        }
    }

    public class AccessoriesContentFactory
    {
        readonly ObjectContext context;
        public AccessoriesContentFactory(ObjectContext context) { this.context = context; }

        public AccessoriesContent CreateObject()
        {
            return (AccessoriesContent)EntityObjectFactory.GetInstance(context, AccessoriesContent.ContentEntityID).CreateObject();
        }
    }
}

namespace Jallevex.Common
{
    /// <summary>The platform's file helper for work without a client window.</summary>
    public static class NoUIFileOperate
    {
        /// <summary>The file's bytes, GZip-compressed as the attachments keep them.</summary>
        public static byte[] GetCompressFileStream(string fileName)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                {
                    byte[] data = File.ReadAllBytes(fileName);
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The first sheet of an Excel workbook (.xlsx) as a table: its first row names the
        /// columns, each further row is a row of text values. A file that is not a workbook throws.
        /// </summary>
        public static DataSet ExcelToDS(string fileName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                List<string> shared = new List<string>();
                ZipArchiveEntry strings = zip.GetEntry("xl/sharedStrings.xml");
                if (strings != null)
                {
                    XmlDocument sd = Load(strings);
                    foreach (XmlNode si in sd.GetElementsByTagName("si")) shared.Add(si.InnerText);
                }
                ZipArchiveEntry sheet = zip.GetEntry("xl/worksheets/sheet1.xml");
                if (sheet == null) throw new InvalidDataException("the workbook has no first sheet");
                var rows = new List<Dictionary<int, string>>();
                foreach (XmlElement r in Load(sheet).GetElementsByTagName("row"))
                {
                    var cells = new Dictionary<int, string>();
                    int next = 0;
                    foreach (XmlElement c in r.GetElementsByTagName("c"))
                    {
                        int col = c.HasAttribute("r") ? Column(c.GetAttribute("r")) : next;
                        next = col + 1;
                        string type = c.GetAttribute("t");
                        XmlNode v = c.GetElementsByTagName("v").Cast<XmlNode>().FirstOrDefault();
                        cells[col] = type == "s" ? shared[int.Parse(v.InnerText)] : type == "inlineStr" ? c.InnerText : v == null ? "" : v.InnerText;
                    }
                    rows.Add(cells);
                }
                var dt = new DataTable("Sheet1$");
                if (rows.Count > 0)
                {
                    int width = rows.Max(x => x.Count == 0 ? 0 : x.Keys.Max() + 1);
                    for (int i = 0; i < width; i++) dt.Columns.Add(rows[0].TryGetValue(i, out string name) && name != "" ? name : "F" + (i + 1));
                    foreach (var cells in rows.Skip(1))
                        dt.Rows.Add(Enumerable.Range(0, width).Select(i => cells.TryGetValue(i, out string v) ? (object)v : DBNull.Value).ToArray());
                }
                var ds = new DataSet();
                ds.Tables.Add(dt);
                return ds;
            }
        }

        static XmlDocument Load(ZipArchiveEntry entry)
        {
            var doc = new XmlDocument();
            using (Stream s = entry.Open()) doc.Load(s);
            return doc;
        }

        /// <summary>The column index of a cell reference: "A1" 0, "C7" 2, "AA3" 26.</summary>
        static int Column(string reference)
        {
            int n = 0;
            foreach (char ch in reference.TakeWhile(char.IsLetter)) n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return n - 1;
        }
    }
}

namespace Jallevex.Common.Base
{
    /// <summary>The platform's RSA helper: encrypts with a given public key, decrypts with the platform's own private key.</summary>
    public static class RSACryp
    {
        /// <summary>The stand-in's own key pair.</summary>
        internal const string HostKey = "<RSAKeyValue><Modulus>kqWpphJ7hhFLsbgpCU7ANfNc7CfdKGNMzFWxjkPu8/w3/TnSXEwNwRoIAQnuw8a0uHpTDCCeHPH1+EazbcAfA7hv9UWMUJ/MDqnFd9hkDDU3e61Mdv0OsMRFqtaRQtl7brsZ4gAMNozSMY00GiuX9NapQwVb5H//bLDyq3dCgb0=</Modulus><Exponent>AQAB</Exponent><P>q/7QODF30NKwDf3ZmB/X2cDzXqVdmx4tZY5m2lIDiZjft7o8yL7k0QszGTOkICmgLl/eDdYf2qUX9q+SmGhgCw==</P><Q>2kV4DOG9LiKNyj4a8mWFbPqBRinwOkA6gccyNHQMxoPFajfKtp6gnc0KVIy9DLPM/zvo4BD6yba10WcMM9JaVw==</Q><DP>OemjzLgDYwH+G8f0438dXAnXKHA/84IWwRJQ2YQyArvB4IhJ/UIho63Et+Cmi9nYQKUxDLGjqihayEpX7w99/w==</DP><DQ>wazyoTuMyesPNW12K6+5fMGrA78i0g073PwLqE9xJpS2D1ICJZkLm/ncOLnI5gSE2dUnBesLHQFqw6xUP4dfcQ==</DQ><InverseQ>eJJykhcz3OJ03LcKM1KkEjUtyTvPLRt43qDv2X/AXU5FXoH/KIgSZtQrdJ8UCVQtwu3Ev5BtuQcRxI5wNMB/PQ==</InverseQ><D>WRYksovF2JNHPaaX31yk7eFy0NACzVdNv1BLthZU4omVZdMrlQBq1qU+uYrULsDW5r8BFnv2MbVX7MTemcy9ybK6z7Va3UrfVSoF9OtoXTLpy8f/aPIAaLM3cEXEjmXfXG8bQ+UqutRwFTrKLVcp7+HmHD2PqFUy2AW0MEnyRs0=</D></RSAKeyValue>";

        public static byte[] Encrypt(string publicKeyXml, byte[] data, bool fOAEP)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                return rsa.Encrypt(data, fOAEP);
            }
        }

        /// <summary>The UTF-8 text that the data, encrypted with the platform's public key, holds.</summary>
        public static string Decrypt(byte[] data, bool fOAEP)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(HostKey);
                return Encoding.UTF8.GetString(rsa.Decrypt(data, fOAEP));
            }
        }
    }
}

namespace Jallevex.Common.GDEAS
{
    /// <summary>The finance module's conversions of the platforms' timestamps.</summary>
    public static class CommonFunc
    {
        /// <summary>Now, in milliseconds since 1970-01-01 UTC.</summary>
        public static long GetTimeStamp()
        {
            return GetTimeStamp(DateTime.Now);
        }

        /// <summary>The local time in milliseconds since 1970-01-01 UTC.</summary>
        public static long GetTimeStamp(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>Milliseconds since 1970-01-01 UTC, as local time.</summary>
        public static DateTime ConvertTimeStampToDateTime(long timeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(timeStamp).ToLocalTime();
        }
    }
}
