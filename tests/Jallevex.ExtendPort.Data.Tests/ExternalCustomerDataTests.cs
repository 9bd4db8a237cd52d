/*
 * Runs the ExternalCustomerData check, action 2 on customer entity 228, over inline rows. It
 * returns the first empty required field for the customer's type, padded with spaces, or an empty
 * string when all are filled. A taxable customer whose taxpayer type is not 1 is first checked for
 * a non-blank tax number.
 */
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class ExternalCustomerDataTests
    {
        const string Cmd = "Jallevex.ExtendPort.Data.ExternalCustomerData";
        const string Data = @"{ 'entities': {
            '228': { 'rows': [
                { 'ID': 1, 'TaxType': 1, 'TaxPayerTypeID': 2, 'TaxNumber': '9144', 'CustomerTypeID': 3, 'Mobile': '', 'PersonID': '4403' },
                { 'ID': 2, 'TaxType': 1, 'TaxPayerTypeID': 1, 'TaxNumber': '', 'CustomerTypeID': 4, 'Mobile': '138', 'LicenseNum': 'L-01', 'Faren': 'Han', 'HeadAddress': '1 Road', 'PostCode': '' },
                { 'ID': 3, 'TaxType': 1, 'TaxPayerTypeID': 2, 'TaxNumber': ' ', 'CustomerTypeID': 3, 'Mobile': '', 'PersonID': '' },
                { 'ID': 4, 'TaxType': 1, 'TaxPayerTypeID': 1, 'TaxNumber': '', 'CustomerTypeID': 4, 'Mobile': '138', 'LicenseNum': 'L-01', 'Faren': 'Han', 'HeadAddress': '1 Road', 'PostCode': '518000' } ] },
            '290': { 'rows': [ { 'ID': 3 }, { 'ID': 4 } ] } } }";

        [Fact]
        public void ReportsTheFirstEmptyRequiredFieldOfTheCustomerType()
        {
            var host = Host.Load(Data);
            // Customer 1 is type 3 with an empty Mobile. Customer 2 is type 4 and misses PostCode.
            // Customer 4 is the same with PostCode filled, and passes.
            Assert.Equal(" Mobile不能为空 ", host.Cmd(Cmd, 228, 1, 2, ""));
            Assert.Equal(" PostCode不能为空 ", host.Cmd(Cmd, 228, 2, 2, ""));
            Assert.Equal("", host.Cmd(Cmd, 228, 4, 2, ""));
        }

        [Fact]
        public void ATaxableCustomerOtherThanAGeneralTaxpayerNeedsATaxNumberFirst()
        {
            var host = Host.Load(Data);
            // Customer 3's tax number is a single space, which counts as empty. This is reported
            // before its empty Mobile.
            Assert.Equal(" 纳税人识别号不能为空 ", host.Cmd(Cmd, 228, 3, 2, ""));
        }
    }
}
