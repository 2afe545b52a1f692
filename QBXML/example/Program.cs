/*
 * Runs one pass through QBXmlManager against whatever company QuickBooks has open, which the empty
 * file name asks for. It prints the customer count and up to 100 customers with no date filter,
 * then takes the first customer and marks it inactive, renames it, defines the "Ref Number" custom
 * field, writes a ref number into it, and prints that customer's raw reply. Last it lists the
 * purchase orders and disconnects. Every change first calls Lookup again for a current edit
 * sequence, because each accepted change moves that sequence on.
 */
using System;
using System.Collections.Generic;

namespace QBXML.Example
{
    /// <summary>
    /// The qbXML library's short example: connects to the open company, counts and queries the
    /// customers, changes one, gives it a ref number, queries the purchase orders, disconnects.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            QBXmlManager qb = new QBXmlManager();
            if (!qb.connectToQB("", "QBXML example"))
            {
                Console.WriteLine("Could not connect to QuickBooks.");
                return 1;
            }

            Console.WriteLine("Customers: " + qb.getCount("CustomerQueryRq"));
            string reply = qb.processRequestFromQB(qb.buildCustomerQueryRqXML(new string[0], null, 100, false, DateTime.MinValue, DateTime.MaxValue));
            List<string[]> customers = qb.parseCustomerQueryRs(reply, 0);
            foreach (string[] customer in customers)
            {
                Console.WriteLine("  " + string.Join(" | ", customer));
            }

            // A parsed customer row holds the name, a timestamp, the ListID, the edit sequence and
            // the active flag, so [2] is the ListID and [3] is the edit sequence.
            string listID = customers[0][2];
            Console.WriteLine("Lookup " + listID + ": " + string.Join(" | ", Lookup(qb, listID)));

            qb.processRequestFromQB(qb.buildCustomerModRqXML(new string[0], customers[0][0], listID, Lookup(qb, listID)[3], false));
            // Concatenation runs left to right, so statusCode and statusMsg are read before the
            // Lookup call. They report the change request, not the lookup.
            Console.WriteLine("Mark inactive: " + qb.statusCode + " " + qb.statusMsg + ": " + string.Join(" | ", Lookup(qb, listID)));

            qb.processRequestFromQB(qb.buildCustomerModAddXML(listID, Lookup(qb, listID)[3], "Alder Builders Ltd"));
            Console.WriteLine("Rename: " + qb.statusCode + " " + qb.statusMsg + ": " + string.Join(" | ", Lookup(qb, listID)));

            // The field has to exist before the write below. On a company where "Ref Number" is
            // already defined, this step reports an error status, but the write still finds the
            // field.
            qb.processRequestFromQB(qb.buildDataExtDefinitionAddXML());
            Console.WriteLine("Define Ref Number: " + qb.statusCode + " " + qb.statusMsg);

            qb.processRequestFromQB(qb.buildCustomerRefNumberAddXML(listID, "R-1001", "Ref Number"));
            Console.WriteLine("Write ref number: " + qb.statusCode + " " + qb.statusMsg);
            // The raw reply is printed because the parsed row has no column for the custom field's
            // value.
            Console.WriteLine("Lookup " + listID + ": " + qb.processRequestFromQB(qb.buildCustomerQueryRqXML(listID)));

            reply = qb.processRequestFromQB(qb.buildPurchaseOrderQueryRqXML(new string[0], null, 100, false, DateTime.MinValue, DateTime.MaxValue));
            Console.WriteLine("Purchase orders:");
            foreach (string[] purchaseOrder in qb.parsePurchaseOrderQueryRs(reply, 0))
            {
                Console.WriteLine("  " + string.Join(" | ", purchaseOrder));
            }

            qb.disconnectFromQB();
            return 0;
        }

        /// <summary>
        /// Fetches one customer by ListID and returns the first parsed row. Callers use it for the
        /// current edit sequence in [3].
        /// </summary>
        private static string[] Lookup(QBXmlManager qb, string listID)
        {
            return qb.parseCustomerQueryRs(qb.processRequestFromQB(qb.buildCustomerQueryRqXML(listID)), 0)[0];
        }
    }
}
