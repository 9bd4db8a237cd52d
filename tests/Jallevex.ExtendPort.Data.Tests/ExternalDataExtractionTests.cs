/*
 * Checks that saving a bill of entity 424 queues extraction tasks in entity 2274080, using a small
 * inline data set. The tests also check what a task holds when its parameters cannot be worked
 * out.
 */
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class ExternalDataExtractionTests
    {
        const string Cmd = "Jallevex.ExtendPort.Data.ExternalDataExtraction";
        /// <summary>
        /// Inline host data in single-quoted JSON. It holds bills, a customer with its organisation
        /// and two extractions, of which ID 2 is forbidden. Their parameters are linked through
        /// DataExtractionID, and a queue already holds one task.
        /// </summary>
        const string Data = @"{ 'entities': {
            '424': { 'rows': [ { 'ID': 1, 'Number': 'SK0001', 'Date': '2024-05-18T00:00:00', 'CustomerID': 1 },
                               { 'ID': 2, 'Number': 'SK0002', 'Date': null, 'CustomerID': 99 } ] },
            '228': { 'rows': [ { 'ID': 1, 'OrganizationID': 7 } ] },
            '2274251': { 'rows': [ { 'ID': 1, 'Forbidden': false }, { 'ID': 2, 'Forbidden': true } ] },
            '2274253': { 'rows': [
                { 'ID': 1, 'DataExtractionID': 1, 'DataEntityID': 424, 'ParmName': 'Month', 'ColRelation': 'yyyy-mm', 'FieldName': 'Date' },
                { 'ID': 2, 'DataExtractionID': 1, 'DataEntityID': 424, 'ParmName': 'Quarter', 'ColRelation': 'quarter', 'FieldName': 'Date' },
                { 'ID': 3, 'DataExtractionID': 1, 'DataEntityID': 424, 'ParmName': 'Org', 'ColRelation': 'org_customer', 'FieldName': 'CustomerID' },
                { 'ID': 4, 'DataExtractionID': 2, 'DataEntityID': 424, 'ParmName': 'Month', 'ColRelation': 'yyyy-mm', 'FieldName': 'Date' },
                { 'ID': 5, 'DataExtractionID': 1, 'DataEntityID': 424, 'ParmName': 'No', 'ColRelation': '', 'FieldName': 'Number' } ],
                'relations': { 'DataExtractionID': 2274251 } },
            '2274080': { 'rows': [ { 'ID': 1, 'EntityID': 746, 'BillID': 9, 'CmdType': 2, 'Description': '', 'DataEParm': '', 'DataEID': -1, 'isCalled': true } ] } } }";

        [Fact]
        public void QueuesOneTaskPerEnabledExtractionWithItsParameters()
        {
            var host = Host.Load(Data);
            Assert.Equal("", host.Cmd(Cmd, 424, 1, 2, ""));
            // The second identical call adds no task, so the queue holds the old row and one new
            // row.
            Assert.Equal("", host.Cmd(Cmd, 424, 1, 2, ""));

            var queue = HostData.Entities[2274080].Rows;
            Assert.Equal(2, queue.Count);
            Assert.Equal(1, queue[1]["DataEID"]);
            Assert.Equal("SK0001", queue[1]["BillNo"]);
            Assert.Equal("Month=2024-05\u000bQuarter=2\u000bOrg=7\u000bNo=SK0001", queue[1]["DataEParm"]);
            Assert.Equal(false, queue[1]["isCalled"]);
        }

        [Fact]
        public void AFailedParameterKeepsItsSlotAndMarksTheTaskCalled()
        {
            var host = Host.Load(Data);
            Assert.Equal("", host.Cmd(Cmd, 424, 2, 2, ""));

            var task = HostData.Entities[2274080].Rows[1];
            // Bill 2 has no date and customer 99 does not exist, so three values are empty but
            // keep their place. The description starts with the first failing parameter.
            Assert.Equal("Month=\u000bQuarter=\u000bOrg=\u000bNo=SK0002", task["DataEParm"]);
            Assert.StartsWith("参数[Month]:", (string)task["Description"]);
            Assert.Equal(true, task["isCalled"]);
        }
    }
}
