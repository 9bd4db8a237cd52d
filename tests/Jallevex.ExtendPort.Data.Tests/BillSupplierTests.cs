/*
 * Calls the share centre's supplier class with JSON argument strings and checks what reaches the
 * EAS stub (Host.Eas) and the NC stub (Host.Ncc). The constants use single quotes so they fit in
 * C# literals, and J turns them into double quotes before each call. queryAddSupplier and
 * querySupplier look a supplier up by name and organisation code, and add one only when neither
 * matches. addSupplier returns the assigned code through its second argument. TranSupplierData,
 * TranBankAccbasData and NewTranSupplierDate send documents to NC and answer with a
 * DictionaryEntry of status and key or message.
 */
using System.Collections;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Suppliers: looked up and added at the EAS share centre, and sent to NC (XML exchange and JSON sync).</summary>
    [Collection("host")]
    public class BillSupplierTests
    {
        const string Cls = "Jallevex.ExtendPort.Data.ShareCenter.BillSupplier";
        const string Supplier = "{'SupplierName':'甲公司','MechanismCode':'MA5D0001','Address':'深圳'}";
        /// <summary>
        /// NC supplier fields. With replace set to N, NC refuses a code it already holds.
        /// </summary>
        const string NcSupplier = "{'replace':'N','id':'1','pk_group':'G1','pk_org':'O1','code':'S001','name':'甲公司','taxpayerid':'MA5D0001','supprop':'0','pk_supplierclass':'01',"
            + "'iscustomer':'N','isfreecust':'N','pk_country':'CN','pk_timezone':'P0800','pk_format':'F1','frozenflag':'N','enablestate':'2'}";
        const string NcBankAccount = "{'id':'1','accclass':'3','pk_org':'O1','pk_group':'G1','accnum':'6222001','accname':'甲公司','code':'S001-1','name':'甲公司基本户','pk_bankdoc':'B01',"
            + "'pk_banktype':'1','accopendate':'2024-01-02','issigned':'N','financeorg':'','controlorg':'O1','accattribute':'0','customernumber':'','accountproperty':'1',"
            + "'netqueryflag':'N','enablestate':'2','pk_currtype':'CNY','acctype':'1','overdrafttype':'1'}";
        const string NewSupplier = "{'Number':'S001','providerName':'甲公司','taxpayerIdentificationNumber':'MA5D0001','bankName':'甲公司','bankAccount':'6222001','accountType':'1'}";

        /// <summary>
        /// Swaps single quotes for double quotes so the constants become valid JSON.
        /// </summary>
        static string J(string text) { return text.Replace('\'', '"'); }

        /// <summary>
        /// Every argument goes through J, and the result is cast to DictionaryEntry, so only
        /// methods that answer with one can be called this way.
        /// </summary>
        static DictionaryEntry Call(JallevexHost.Platform platform, string method, params string[] args)
        {
            return (DictionaryEntry)platform.Call(Cls, method, args.Select(J).ToArray());
        }

        /// <summary>
        /// Puts a supplier at the EAS stub under the field names it uses for code, name and
        /// organisation code.
        /// </summary>
        static void HoldAtEas(string code, string name, string mechanismCode)
        {
            Host.Eas.Suppliers.Add(new JObject { ["供应商编码"] = code, ["供应商名称"] = name, ["机构代码"] = mechanismCode });
        }

        [Fact]
        public void ASupplierTheShareCentreLacksIsAddedAndItsCodeReturned()
        {
            var platform = Host.LoadData("suppliers.json");
            // The extra "true" argument makes the method answer with a DictionaryEntry: an empty
            // Key for no error, and the code as Value.
            DictionaryEntry result = Call(platform, "queryAddSupplier", Supplier, "true");

            JObject sent = Host.Eas.Suppliers.Last();
            Assert.Equal("", result.Key);
            Assert.Equal((string)sent["供应商编码"], result.Value);
            // The lookup comes first, then the add.
            Assert.Equal(new[] { "getSupplier", "setSupplier" }, Host.Eas.Calls.Select(c => c.Method).ToArray());
            Assert.Equal("MA5D0001", (string)sent["机构代码"]);
            Assert.Equal("深圳", (string)sent["地址"]);
            // The added supplier gets class code 03, which the call fills in itself.
            Assert.Equal("03", (string)sent["供应商分类编码"]);
        }

        [Fact]
        public void AKnownSupplierIsFoundAndNotAddedAgain()
        {
            var platform = Host.LoadData("suppliers.json");
            HoldAtEas("GYS08", "甲公司", "MA5D0001");

            // The organisation code is matched without regard to case: ma5d0001 finds MA5D0001.
            var found = (Hashtable)platform.Call(Cls, "querySupplier", new[] { "\"甲公司\"", "\"ma5d0001\"" });
            Assert.Equal(1, found["Status"]);
            Assert.Equal("GYS08", found["Code"]);
            // Without the flag, the method returns a plain string, empty when nothing went wrong.
            Assert.Equal("", platform.Call(Cls, "queryAddSupplier", new[] { J(Supplier) }));
            Assert.Equal("GYS08", Call(platform, "queryAddSupplier", Supplier, "true").Value);
            Assert.DoesNotContain(Host.Eas.Calls, c => c.Method == "setSupplier");
        }

        [Fact]
        public void ANameOrCodeMatchAloneIsLeftToThePeopleOfTheShareCentre()
        {
            var platform = Host.LoadData("suppliers.json");
            HoldAtEas("GYS17", "甲公司", "MA5D0009");
            HoldAtEas("GYS18", "丙公司", "MA5D0003");

            // A name match with a different code is refused, and the held code is quoted in the
            // message.
            Assert.Equal("找到匹配的供应商名称，但组织机构代码[MA5D0009]不同,请联系共享中心核实数据.", platform.Call(Cls, "queryAddSupplier", new[] { J(Supplier) }));
            var byCode = (Hashtable)platform.Call(Cls, "querySupplier", new[] { "\"丁公司\"", "\"MA5D0003\"" });
            // A match on code alone gives Status 2 and quotes back the held supplier's name.
            Assert.Equal(2, byCode["Status"]);
            Assert.Equal("未找到匹配组织机构代码的供应商信息(返回供应商[丙公司]),请联系共享中心核实数据.", byCode["Msg"]);
            Assert.DoesNotContain(Host.Eas.Calls, c => c.Method == "setSupplier");
        }

        [Fact]
        public void ASupplierWithoutNameOrOrganisationCodeIsNotLookedUp()
        {
            var platform = Host.LoadData("suppliers.json");
            // A missing organisation code fails before any call to EAS.
            DictionaryEntry result = Call(platform, "queryAddSupplier", "{'SupplierName':'甲公司'}", "true");
            Assert.Equal("供应商名称和机构代码不允许为空", result.Key);
            Assert.Empty(Host.Eas.Calls);
        }

        [Fact]
        public void AddSupplierGivesBackTheAssignedCodeOrTheShareCentresRefusal()
        {
            var platform = Host.LoadData("suppliers.json");
            object bill = platform.Create(Cls);
            // addSupplier is reached by reflection, and Invoke writes the code back into the
            // second element of the arguments array, as it does for a ref or out parameter.
            var add = bill.GetType().GetMethod("addSupplier");

            object[] args = { new Hashtable { ["SupplierName"] = "甲公司", ["MechanismCode"] = "MA5D0001" }, "" };
            Assert.Equal("", add.Invoke(bill, args));
            Assert.Equal((string)Host.Eas.Suppliers.Last()["供应商编码"], args[1]);

            args = new object[] { new Hashtable { ["MechanismCode"] = "MA5D0002" }, "" };
            // A missing name fails with the field named and leaves the code empty.
            Assert.Equal("缺少必填字段：供应商名称", add.Invoke(bill, args));
            Assert.Equal("", args[1]);
        }

        [Fact]
        public void TranSupplierDataImportsTheSupplierIntoNc()
        {
            var platform = Host.LoadData("suppliers.json");
            DictionaryEntry result = Call(platform, "TranSupplierData", NcSupplier);

            var doc = Host.Ncc.Documents.Single();
            Assert.Equal(1, result.Key);
            // Key 1 means success, and Value is the primary key NC assigned.
            Assert.Equal(doc.Pk, result.Value);
            Assert.Equal("supplier", doc.BillType);
            // Head is an XML element, so the name is read from its child element.
            Assert.Equal("甲公司", (string)doc.Head.Element("name"));
        }

        [Fact]
        public void NcRefusesASupplierCodeItHoldsUnlessReplaced()
        {
            var platform = Host.LoadData("suppliers.json");
            object pk = Call(platform, "TranSupplierData", NcSupplier).Value;

            // Sending the same code again with replace N fails with status 0.
            DictionaryEntry again = Call(platform, "TranSupplierData", NcSupplier);
            Assert.Equal(0, again.Key);
            Assert.Equal("单据1：编码[S001]已存在，不允许覆盖", again.Value);
            // With replace Y, the same document is updated in place: same key, new name.
            DictionaryEntry replaced = Call(platform, "TranSupplierData", NcSupplier.Replace("'replace':'N'", "'replace':'Y'").Replace("'甲公司'", "'甲公司二'"));
            Assert.Equal(1, replaced.Key);
            Assert.Equal(pk, replaced.Value);
            Assert.Equal("甲公司二", (string)Host.Ncc.Documents.Single().Head.Element("name"));
        }

        [Fact]
        public void TranBankAccbasDataImportsTheBankAccountIntoNc()
        {
            var platform = Host.LoadData("suppliers.json");
            DictionaryEntry result = Call(platform, "TranBankAccbasData", NcBankAccount);

            var doc = Host.Ncc.Documents.Single();
            Assert.Equal(1, result.Key);
            Assert.Equal("单据1[S001-1 甲公司基本户]导入成功", result.Value);
            Assert.Equal("bankaccbas", doc.BillType);
            Assert.Equal("6222001", (string)doc.Head.Element("accnum"));
            // The currency sits under the item element of bankaccsub.
            Assert.Equal("CNY", (string)doc.Head.Element("bankaccsub").Element("item").Element("pk_currtype"));
        }

        [Fact]
        public void NcRefusesADocumentWithoutItsRequiredFields()
        {
            var platform = Host.LoadData("suppliers.json");
            // An empty pk_bankdoc is refused by NC, and no document is stored.
            DictionaryEntry result = Call(platform, "TranBankAccbasData", NcBankAccount.Replace("'pk_bankdoc':'B01'", "'pk_bankdoc':''"));
            Assert.Equal(0, result.Key);
            Assert.Equal("单据1的字段pk_bankdoc不能为空", result.Value);
            Assert.Empty(Host.Ncc.Documents);
        }

        [Fact]
        public void NewTranSupplierDateSyncsTheSupplierWithItsBankAccount()
        {
            var platform = Host.LoadData("suppliers.json");
            DictionaryEntry result = Call(platform, "NewTranSupplierDate", NewSupplier);

            JObject sent = Host.Ncc.Providers.Single();
            Assert.Equal(1, result.Key);
            Assert.Equal("同步成功：S001 甲公司", result.Value);
            Assert.Equal("MA5D0001", (string)sent["taxpayerid"]);
            // enablestate is sent as the number 2.
            Assert.Equal(2, (int)sent["enablestate"]);
            // The bank account goes in the first entry of pProvider2Bank, under accunm.
            Assert.Equal("6222001", (string)sent["pProvider2Bank"][0]["accunm"]);
        }

        [Fact]
        public void NcRefusesASyncWithoutTaxpayerNumber()
        {
            var platform = Host.LoadData("suppliers.json");
            // Both missing NC fields are listed in one message, and nothing is sent.
            DictionaryEntry missing = Call(platform, "NewTranSupplierDate", "{'Number':'S002','providerName':'乙公司','bankAccount':'6222002'}");
            Assert.Equal(0, missing.Key);
            Assert.Equal("供应商[S002]缺少taxpayerid、pProvider2Bank.accname", missing.Value);
            Assert.Empty(Host.Ncc.Providers);
        }
    }
}
