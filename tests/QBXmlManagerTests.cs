using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QBXML.Tests
{
    /// <summary>
    /// Runs QBXmlManager through the request processor's stand-in on the sample company, which each
    /// test opens anew.
    /// </summary>
    public class QBXmlManagerTests
    {
        private const string Alder = "80000001-1704880000";
        private readonly QBXmlManager qb = new QBXmlManager();

        public QBXmlManagerTests()
        {
            // QB_COMPANY_FILE is process-wide, but xUnit runs the tests of one class one after
            // another, so the change to none.xml in one test cannot leak into a test that is
            // running alongside it.
            Environment.SetEnvironmentVariable("QB_COMPANY_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.xml"));
        }

        private QBXmlManager Connected()
        {
            Assert.True(qb.connectToQB("", "Tests"));
            return qb;
        }

        private List<string[]> Customers(bool bFilterByDate, DateTime from, DateTime to)
        {
            return qb.parseCustomerQueryRs(qb.processRequestFromQB(qb.buildCustomerQueryRqXML(new string[0], null, 100, bFilterByDate, from, to)), 0);
        }

        private string[] Lookup(string listID)
        {
            return qb.parseCustomerQueryRs(qb.processRequestFromQB(qb.buildCustomerQueryRqXML(listID)), 0)[0];
        }

        [Fact]
        public void ConnectUsesTheHighestVersionAndDisconnectEndsTheSession()
        {
            Connected();
            Assert.Contains("<?qbxml version=\"13.0\"?>", qb.buildDataCountQuery("CustomerQueryRq"));
            qb.disconnectFromQB();
            Assert.Null(qb.processRequestFromQB(qb.buildDataCountQuery("CustomerQueryRq")));
        }

        [Fact]
        public void ConnectWithNoCompanyFileFails()
        {
            Environment.SetEnvironmentVariable("QB_COMPANY_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "none.xml"));
            // BeginSession throws when the file is missing, and connectToQB is expected to report
            // that as false.
            Assert.False(qb.connectToQB("", "Tests"));
        }

        [Fact]
        public void ProcessRequestReadsTheStatus()
        {
            Connected().processRequestFromQB(qb.buildCustomerQueryRqXML(new string[0], "Nobody", 10, false, DateTime.MinValue, DateTime.MaxValue));
            Assert.Equal(1, qb.statusCode);
            Assert.NotNull(qb.processRequestFromQB(qb.buildCustomerQueryRqXML(Alder)));
            Assert.Equal(0, qb.statusCode);
            Assert.Equal("Status OK", qb.statusMsg);
        }

        [Fact]
        public void UnreadableRepliesGiveNullOrMinusOne()
        {
            // Nothing is connected here, and the manager is expected to give null for the reply
            // and -1 for the count instead of throwing.
            Assert.Null(qb.processRequestFromQB(qb.buildDataCountQuery("CustomerQueryRq")));
            Assert.Equal(-1, qb.getCount("CustomerQueryRq"));
        }

        [Fact]
        public void GetCountCountsCustomersAndGivesMinusOneForAnUnansweredRequest()
        {
            Assert.Equal(3, Connected().getCount("CustomerQueryRq"));
            Assert.Equal(-1, qb.getCount("InvoiceQueryRq"));
        }

        [Fact]
        public void QueryCustomersByNameAndAll()
        {
            Connected();
            List<string[]> customers = Customers(false, DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(3, customers.Count);
            Assert.Equal(new[] { "Alder Builders", "2024-01-10T09:15:00", Alder, "1704880000", "true" }, customers[0]);
            List<string[]> birch = qb.parseCustomerQueryRs(qb.processRequestFromQB(qb.buildCustomerQueryRqXML(new string[0], "Birch Cafe", 10, false, DateTime.MinValue, DateTime.MaxValue)), 0);
            Assert.Equal("80000002-1709630000", Assert.Single(birch)[2]);
        }

        [Fact]
        public void DateFilterKeepsActiveCustomersModifiedInRange()
        {
            Connected();
            List<string[]> customers = Customers(true, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
            // Cedar Dental, which the lookup test shows as inactive, drops out. The narrower range
            // from June keeps only Birch Cafe.
            Assert.Equal(new[] { "Alder Builders", "Birch Cafe" }, customers.ConvertAll(c => c[0]));
            Assert.Equal("Birch Cafe", Assert.Single(Customers(true, new DateTime(2024, 6, 1), new DateTime(2024, 12, 31)))[0]);
        }

        [Fact]
        public void LookUpOneCustomerByListID()
        {
            Connected();
            Assert.Equal(new[] { "Cedar Dental", "2024-04-01T11:00:00", "80000003-1712000000", "1714668300", "false" }, Lookup("80000003-1712000000"));
        }

        [Fact]
        public void QueryPurchaseOrders()
        {
            string reply = Connected().processRequestFromQB(qb.buildPurchaseOrderQueryRqXML(new string[0], null, 10, false, DateTime.MinValue, DateTime.MaxValue));
            List<string[]> purchaseOrders = qb.parsePurchaseOrderQueryRs(reply, 0);
            Assert.Equal(2, purchaseOrders.Count);
            Assert.Equal(new[] { "1A3-1713000000", "2024-04-13T08:20:00", "102", "1713614400", "true" }, purchaseOrders[1]);
        }

        [Fact]
        public void MarkACustomerInactive()
        {
            Connected().processRequestFromQB(qb.buildCustomerModRqXML(new string[0], "Alder Builders", Alder, "1704880000", false));
            Assert.Equal(0, qb.statusCode);
            Assert.Equal(new[] { "Alder Builders", "2024-01-10T09:15:00", Alder, "1704880001", "false" }, Lookup(Alder));
        }

        [Fact]
        public void RenameACustomerButNotWithAStaleEditSequence()
        {
            Connected().processRequestFromQB(qb.buildCustomerModAddXML(Alder, "1704880000", "Alder Builders Ltd"));
            Assert.Equal(0, qb.statusCode);
            // The rename above already raised the sequence to 1704880001, so reusing 1704880000
            // makes ModCustomer answer 3200 and leave the name alone.
            qb.processRequestFromQB(qb.buildCustomerModAddXML(Alder, "1704880000", "Stale"));
            Assert.NotEqual(0, qb.statusCode);
            Assert.Equal("Alder Builders Ltd", Lookup(Alder)[0]);
        }

        [Fact]
        public void DefineTheRefNumberFieldOnce()
        {
            Assert.Contains("<DataExtName>Ref Number</DataExtName>", Connected().processRequestFromQB(qb.buildDataExtDefinitionAddXML()));
            Assert.Equal(0, qb.statusCode);
            qb.processRequestFromQB(qb.buildDataExtDefinitionAddXML());
            // The second add finds the definition that the first one appended, and gets 3100.
            Assert.NotEqual(0, qb.statusCode);
        }

        [Fact]
        public void WriteARefNumberIntoTheField()
        {
            // Without this definition, ModDataExt finds no field with an AssignToObject matching
            // the request's ListDataExtType and answers 3120.
            Connected().processRequestFromQB(qb.buildDataExtDefinitionAddXML());
            qb.processRequestFromQB(qb.buildCustomerRefNumberAddXML(Alder, "R-7", "Ref Number"));
            Assert.Equal(0, qb.statusCode);
            Assert.Contains("<DataExtValue>R-7</DataExtValue>", qb.processRequestFromQB(qb.buildCustomerQueryRqXML(Alder)));
        }

        [Fact]
        public void TracingWritesEachBuiltRequestOnlyWhenOn()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            // This first build runs with tracing off. Its output is the expected traced text,
            // since the same ListID gives the same request.
            string request = qb.buildCustomerQueryRqXML(Alder);
            qb.doXmlTracing = true;
            qb.buildCustomerQueryRqXML(Alder);
            Trace.Listeners.Remove(listener);
            string traced = trace.ToString();
            Assert.Contains("CustomerRequest_" + Alder + ".xml:" + Environment.NewLine + request + Environment.NewLine, traced);
            // A single occurrence means only the build made after doXmlTracing was turned on wrote
            // to the trace.
            Assert.Equal(traced.IndexOf("CustomerRequest_"), traced.LastIndexOf("CustomerRequest_"));
        }
    }
}
