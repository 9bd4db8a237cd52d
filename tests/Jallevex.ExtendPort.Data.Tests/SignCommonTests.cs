using System;
using System.Linq;
using System.Text;
using Jallevex.Host;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The e-seal approval (stubs/Host/data/recpaybill.json, entity 2279801): the contract PDF is sealed by the e-seal service and kept as an attachment.</summary>
    [Collection("host")]
    public class SignCommonTests
    {
        const string Approve = "Jallevex.ExtendPort.Data.SignCommon.ElecSignatureApproveData";

        [Fact]
        public void ApprovingSealsTheContractAndKeepsTheSealedFileAsAnAttachment()
        {
            Assert.Equal("passed", Host.LoadData("recpaybill.json").Validate(Approve, "approve", 2279801, 1));

            // Exactly one file was sealed, under the seal number of the company's account.
            ServiceStandIns.SealedFile sealedFile = Host.ESeal.Sealed.Single();
            Assert.Equal("91440300MA5D8X2K1Q-1", sealedFile.SealNum);
            // The new attachment entry is the last row of entity 593; its content row in 597 holds
            // the sealed bytes compressed with ZIP.
            var entry = HostData.Entities[593].Rows.Last();
            Assert.Equal("物业服务合同（已签章）.pdf", entry["FileName"]);
            var content = HostData.Entities[597].Rows.Single(r => Equals(r["AccessoriesEntryID"], entry["ID"]));
            Assert.Equal(sealedFile.File, Jallevex.Common.ZIP.DeCompress((byte[])content["BinaryData"]));
            // The contract row points at the new entry, and the approval and both sign records
            // read as sealed.
            Assert.Equal(entry["ID"], Row(2275996, 1)["SignAccessoriesEntryID"]);
            Assert.Equal(new object[] { "已签章", "已签章", "已签章" }, new[] { Row(2279801, 1)["SignStatus"], Row(2275805, 1)["SignStatus"], Row(2275825, 1)["SignStatus"] });
        }

        [Fact]
        public void TheRecordStaysUnsignedWhileAnotherOfItsFilesIsUnsigned()
        {
            var platform = Host.LoadData("recpaybill.json");
            // A second, unsigned detail row for the same record keeps it from being marked sealed,
            // though the approval still passes.
            HostData.Queries.Single(q => q.Match.Contains("jzOrgSignRecordDetail")).Rows.Add(HostData.ToRow(Newtonsoft.Json.Linq.JObject.Parse("{ 'SignStatus': '未签章', 'ID': 2 }")));

            Assert.Equal("passed", platform.Validate(Approve, "approve", 2279801, 1));
            Assert.Equal("未签章", Row(2275805, 1)["SignStatus"]);
        }

        [Fact]
        public void ACompanyWithoutASealAccountIsRefusedBeforeAnyFileIsSealed()
        {
            var platform = Host.LoadData("recpaybill.json");
            // Record 2 belongs to a company without a seal account, and the refusal comes before
            // any sealing or new attachment.
            Assert.Equal("refused: 企业[华北物业服务有限公司]未开通电子印章账户", platform.Validate(Approve, "approve", 2279801, 2));
            Assert.Empty(Host.ESeal.Sealed);
            Assert.Single(HostData.Entities[593].Rows);
        }

        [Fact]
        public void AnApprovalIsNotWithdrawnAndAFileNameOutsideTheFolderIsRefused()
        {
            var platform = Host.LoadData("recpaybill.json");
            Assert.Equal("refused: 电子签章审批不允许反审核", platform.Validate(Approve, "unapprove", 2279801, 1));

            // A file name that climbs out of its folder is refused before sealing.
            Row(2275996, 1)["SignFileName"] = "../../合同.pdf";
            Assert.Equal("refused: 签章文件名无效", platform.Validate(Approve, "approve", 2279801, 1));
            Assert.Empty(Host.ESeal.Sealed);
        }
    }
}
