/*
 * Builds qbXML request strings, sends them through a request processor session, and reads the
 * replies. connectToQB opens the connection and begins a session, keeping the ticket in a field
 * and the highest session version in the static maxVersion. Every build method wraps its request
 * in the envelope from buildRqEnvelope, which stamps maxVersion, so builders should run after
 * connectToQB. processRequestFromQB sends a built string with the ticket and copies the reply's
 * status into statusCode and statusMsg; the parse methods walk a reply into string[5] rows.
 * disconnectFromQB ends the session and clears the ticket.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Diagnostics;

namespace QBXML
{
    /// <summary>
    /// One instance holds one session: the ticket and processor are per instance, but maxVersion is
    /// shared, so the last connectToQB on any instance sets the version for all.
    /// </summary>
    public class QBXmlManager
    {
        /// <summary>
        /// Holds the ticket from BeginSession; it is null until connectToQB succeeds and again
        /// after disconnectFromQB ends the session, and processRequestFromQB sends whatever value
        /// it has.
        /// </summary>
        private string ticket;
        private string companyFile = "";
        /// <summary>
        /// Passed to BeginSession unchanged; nothing in this class assigns it after initialisation.
        /// </summary>
        private Interop.QBXMLRP2.QBFileMode mode = Interop.QBXMLRP2.QBFileMode.qbFileOpenDoNotCare;
        //Response status codes/msg - can be checked by calling code!
        public string statusMsg = "";
        /// <summary>
        /// Every connection, session and request call goes through this one processor.
        /// </summary>
        private Interop.QBXMLRP2.RequestProcessor2 rp;

        /// <summary>
        /// Set by connectToQB to the highest qbXML version that the request processor reports for
        /// the session; every envelope carries it in its qbxml processing instruction. Static, so it
        /// is shared by all instances.
        /// </summary>
        static string maxVersion = "";

        /// <summary>
        /// Gates LogXml, so built requests are traced only when the caller sets this to true.
        /// </summary>
        public bool doXmlTracing = false;
        /// <summary>
        /// Set from the reply's statusCode by processRequestFromQB and both parse methods; when a
        /// call fails before parsing, the value from the previous call stays.
        /// </summary>
        public int statusCode = 0;

        // Initialization code
        public QBXmlManager() : this(new Interop.QBXMLRP2.RequestProcessor2()) { }

        /// <summary>
        /// Lets the caller supply the processor; the parameterless constructor creates a new
        /// RequestProcessor2 and passes it here.
        /// </summary>
        public QBXmlManager(Interop.QBXMLRP2.RequestProcessor2 reqProc)
        {
            rp = reqProc;
        }

        /// <summary>
        /// Opens the connection, begins a session on companyFile in mode and keeps its ticket, then
        /// sets maxVersion to the highest version reported for the session. The error is only
        /// traced, and false returned.
        /// </summary>
        public bool connectToQB(string appID, string appName)
        {
            try
            {
                rp.OpenConnection(appID, appName);
                ticket = rp.BeginSession(companyFile, mode);
                // Starts at 0.0, so if no version is reported maxVersion becomes "0.0".
                Version highest = new Version(0, 0);
                foreach (string version in rp.QBXMLVersionsForSession(ticket))
                {
                    // Versions are compared as numbers through System.Version, not as strings:
                    // "13.0" beats "2.1" although it sorts lower as text. A string that Version
                    // cannot parse throws, and the catch below then returns false even though the
                    // session has begun.
                    if (new Version(version) > highest) highest = new Version(version);
                }
                // Version(13, 0).ToString() gives "13.0", so only the components the winning
                // string had are written.
                maxVersion = highest.ToString();
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        public void disconnectFromQB()
        {
            // Without a ticket there is no session to end, so the call does nothing and the
            // connection is left as it is.
            if (ticket != null)
            {
                try
                {
                    rp.EndSession(ticket);
                    // The ticket is cleared only after EndSession succeeds. If EndSession throws,
                    // the ticket stays and a later call tries again; if CloseConnection throws,
                    // the ticket is already null and a later call does nothing.
                    ticket = null;
                    rp.CloseConnection();
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
            }
        }

        #region DataExt Methods
        /// <summary>
        /// Builds a request that defines a string custom field named "Ref Number" on customers
        /// under owner "0"; buildCustomerRefNumberAddXML later fills a field of this kind.
        /// </summary>
        public string buildDataExtDefinitionAddXML()
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            // Build ProcessingInstruction as stopOnError, so that we know everything is being created!
            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement DataExtDefAddRq1 = inputXMLDoc.CreateElement("DataExtDefAddRq");
            qbXMLMsgsRq1a.AppendChild(DataExtDefAddRq1);

            XmlElement DataExtDefAddObject = inputXMLDoc.CreateElement("DataExtDefAdd");
            DataExtDefAddRq1.AppendChild(DataExtDefAddObject);

            XmlElement OwnerID = inputXMLDoc.CreateElement("OwnerID");
            OwnerID.InnerText = "0";
            DataExtDefAddObject.AppendChild(OwnerID);

            XmlElement DataExtName = inputXMLDoc.CreateElement("DataExtName");
            DataExtName.InnerText = "Ref Number";
            DataExtDefAddObject.AppendChild(DataExtName);

            XmlElement DataExtType = inputXMLDoc.CreateElement("DataExtType");
            DataExtType.InnerText = "STR255TYPE";
            DataExtDefAddObject.AppendChild(DataExtType);

            XmlElement AssignToObject = inputXMLDoc.CreateElement("AssignToObject");
            AssignToObject.InnerText = "Customer";
            DataExtDefAddObject.AppendChild(AssignToObject);

            strXML = inputXMLDoc.OuterXml;
            LogXml("DataExt.xml", strXML);

            return strXML;
        }

        #endregion

        #region Customer Mod Methods

        /// <summary>
        /// Builds a CustomerMod request that sets only IsActive, for the record given by ListID and
        /// EditSequence. fullName is used only in the log name.
        /// </summary>
        public string buildCustomerModRqXML(string[] includeRetElement, string fullName, string ListID, string EditSequence, bool isActive)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement customerModRq1 = inputXMLDoc.CreateElement("CustomerModRq");
            qbXMLMsgsRq1a.AppendChild(customerModRq1);
            
            XmlElement customerModObject = inputXMLDoc.CreateElement("CustomerMod");
            customerModRq1.AppendChild(customerModObject);

            XmlElement listID = inputXMLDoc.CreateElement("ListID");
            customerModObject.AppendChild(listID);
            // InnerXml parses the value as markup, whereas buildCustomerModAddXML uses InnerText,
            // which escapes characters such as < and &.
            listID.InnerXml = ListID.ToString();

            XmlElement editSequence = inputXMLDoc.CreateElement("EditSequence");
            customerModObject.AppendChild(editSequence);
            editSequence.InnerXml = EditSequence.ToString();

            XmlElement isActiveXml = inputXMLDoc.CreateElement("IsActive");
            customerModObject.AppendChild(isActiveXml);
            // bool.ToString gives "True" or "False"; lowering it gives the "true" or "false"
            // written in the XML.
            isActiveXml.InnerXml = isActive.ToString().ToLower();

            customerModRq1.SetAttribute("requestID", "1");

            strXML = inputXMLDoc.OuterXml;
            LogXml("CustomerRequest_" + fullName + ".xml", strXML);

            return strXML;
        }

        /// <summary>
        /// Builds a CustomerMod request that renames the customer given by ListID and EditSeq to
        /// newCustName, with no requestID attribute.
        /// </summary>
        public string buildCustomerModAddXML(string ListID, string EditSeq, string newCustName)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            // Build ProcessingInstruction as stopOnError, so that we know everything is being created!
            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement customerModRq1 = inputXMLDoc.CreateElement("CustomerModRq");
            qbXMLMsgsRq1a.AppendChild(customerModRq1);

            XmlElement customerModObject = inputXMLDoc.CreateElement("CustomerMod");
            customerModRq1.AppendChild(customerModObject);

            XmlElement listID = inputXMLDoc.CreateElement("ListID");
            customerModObject.AppendChild(listID);
            listID.InnerText = ListID;

            XmlElement editSequence = inputXMLDoc.CreateElement("EditSequence");
            customerModObject.AppendChild(editSequence);
            editSequence.InnerText = EditSeq;

            XmlElement name = inputXMLDoc.CreateElement("Name");
            customerModObject.AppendChild(name);
            name.InnerText = newCustName;

            strXML = inputXMLDoc.OuterXml;
            LogXml("CustomerMod_" + ListID + "_" + newCustName + ".xml", strXML);

            return strXML;
        }

        /// <summary>
        /// Builds a DataExtMod request that sets the custom field fieldName, under owner "0", on
        /// the customer with ListID to the value RefNum.
        /// </summary>
        public string buildCustomerRefNumberAddXML(string ListID, string RefNum, string fieldName)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            // Build ProcessingInstruction as stopOnError, so that we know everything is being created!
            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement dataExtModRq1 = inputXMLDoc.CreateElement("DataExtModRq");
            qbXMLMsgsRq1a.AppendChild(dataExtModRq1);

            XmlElement dataExtModObject = inputXMLDoc.CreateElement("DataExtMod");
            dataExtModRq1.AppendChild(dataExtModObject);

            XmlElement ownerID = inputXMLDoc.CreateElement("OwnerID");
            dataExtModObject.AppendChild(ownerID);
            ownerID.InnerText = "0";

            XmlElement dataExtNameID = inputXMLDoc.CreateElement("DataExtName");
            dataExtModObject.AppendChild(dataExtNameID);
            dataExtNameID.InnerText = fieldName;

            XmlElement dataExtTypeID = inputXMLDoc.CreateElement("ListDataExtType");
            dataExtModObject.AppendChild(dataExtTypeID);
            dataExtTypeID.InnerText = "Customer";

            XmlElement listObjectRef = inputXMLDoc.CreateElement("ListObjRef");
            dataExtModObject.AppendChild(listObjectRef);

            XmlElement listID = inputXMLDoc.CreateElement("ListID");
            listObjectRef.AppendChild(listID);
            listID.InnerText = ListID;

            XmlElement dataExtValue = inputXMLDoc.CreateElement("DataExtValue");
            dataExtModObject.AppendChild(dataExtValue);
            dataExtValue.InnerText = RefNum;

            strXML = inputXMLDoc.OuterXml;
            // For ListID "80000001" and RefNum "A7" the trace name is "DataExt_80000001_A7.xml".
            LogXml("DataExt_" + ListID + "_" + RefNum + ".xml", strXML);

            return strXML;
        }


#endregion

#region Customer Query Methods

        /// <summary>
        /// Child order is MaxReturned, then the optional date block, then FullName, then one
        /// IncludeRetElement per entry. includeRetElement must not be null, because its Length is
        /// read; an empty array adds no IncludeRetElement elements.
        /// </summary>
        public string buildCustomerQueryRqXML(string[] includeRetElement, string fullName, int maxRecords, bool bFilterByDate, DateTime modFromDate, DateTime modUpToDate)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement customerQueryRq1 = inputXMLDoc.CreateElement("CustomerQueryRq");
            qbXMLMsgsRq1a.AppendChild(customerQueryRq1);

            XmlElement maxRetElementXml = inputXMLDoc.CreateElement("MaxReturned");
            customerQueryRq1.AppendChild(maxRetElementXml).InnerText = maxRecords.ToString();

            // Turning on the date filter also limits the result to active customers, because
            // ActiveStatus is written only inside this block.
            if (bFilterByDate)
            {
                XmlElement statusXML = inputXMLDoc.CreateElement("ActiveStatus");
                customerQueryRq1.AppendChild(statusXML).InnerText = "ActiveOnly";

                XmlElement modFromDateXml = inputXMLDoc.CreateElement("FromModifiedDate");
                // Dates are written with no time zone offset, and the DateTime Kind is ignored;
                // getDateTimeString shows the format.
                string dts = getDateTimeString(modFromDate);
                System.Diagnostics.Trace.WriteLine("FROM DATE: " + dts);
                customerQueryRq1.AppendChild(modFromDateXml).InnerText = dts;

                XmlElement modUptoDateXml = inputXMLDoc.CreateElement("ToModifiedDate");
                dts = getDateTimeString(modUpToDate);
                System.Diagnostics.Trace.WriteLine("TO DATE: " + dts);
                customerQueryRq1.AppendChild(modUptoDateXml).InnerText = dts;
            }

            // A null fullName leaves out the FullName filter, and the log name then becomes
            // "CustomerRequest_.xml", because null joins as an empty string.
            if (fullName != null)
            {
                XmlElement fullnameXml = inputXMLDoc.CreateElement("FullName");
                customerQueryRq1.AppendChild(fullnameXml).InnerText = fullName;
            }

            for (int i = 0; i < includeRetElement.Length; i++)
            {
                XmlElement includeRetElementXml = inputXMLDoc.CreateElement("IncludeRetElement");
                customerQueryRq1.AppendChild(includeRetElementXml).InnerText = includeRetElement[i];
            }

            customerQueryRq1.SetAttribute("requestID", "1");

            strXML = inputXMLDoc.OuterXml;
            LogXml("CustomerRequest_" + fullName + ".xml", strXML);

            return strXML;
        }

        /// <summary>
        /// Queries a single customer by ListID; OwnerID "0" is the same owner that the
        /// data-extension builders use.
        /// </summary>
        public string buildCustomerQueryRqXML(string ListID)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement customerQueryRq1 = inputXMLDoc.CreateElement("CustomerQueryRq");
            qbXMLMsgsRq1a.AppendChild(customerQueryRq1);

            XmlElement listIDXml = inputXMLDoc.CreateElement("ListID");
            customerQueryRq1.AppendChild(listIDXml).InnerText = ListID;
            XmlElement ownerIDXml = inputXMLDoc.CreateElement("OwnerID");
            customerQueryRq1.AppendChild(ownerIDXml).InnerText = "0";


            customerQueryRq1.SetAttribute("requestID", "1");

            strXML = inputXMLDoc.OuterXml;
            LogXml("CustomerRequest_" + ListID + ".xml", strXML);

            return strXML;
        }

        #endregion

        #region Purchase Order Methods

        /// <summary>
        /// Child order is MaxReturned, then FullName if it is given, then one IncludeRetElement per
        /// entry. The date parameters are not written into this request.
        /// </summary>
        public string buildPurchaseOrderQueryRqXML(
            string[] includeRetElement, string fullName, int maxRecords,
            bool bFilterByDate, DateTime modFromDate, DateTime modUpToDate)
        {
            string strXML = "";
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXMLMsgsRq1a = buildRqEnvelope(inputXMLDoc, maxVersion);
            qbXMLMsgsRq1a.SetAttribute("onError", "stopOnError");

            XmlElement purchaseOrderQueryRq1 = inputXMLDoc.CreateElement("PurchaseOrderQueryRq");
            qbXMLMsgsRq1a.AppendChild(purchaseOrderQueryRq1);

            XmlElement maxRetElementXml = inputXMLDoc.CreateElement("MaxReturned");
            purchaseOrderQueryRq1.AppendChild(maxRetElementXml).InnerText = maxRecords.ToString();

            if (fullName != null)
            {
                XmlElement fullnameXml = inputXMLDoc.CreateElement("FullName");
                purchaseOrderQueryRq1.AppendChild(fullnameXml).InnerText = fullName;
            }

            for (int i = 0; i < includeRetElement.Length; i++)
            {
                XmlElement includeRetElementXml = inputXMLDoc.CreateElement("IncludeRetElement");
                purchaseOrderQueryRq1.AppendChild(includeRetElementXml).InnerText = includeRetElement[i];
            }
            purchaseOrderQueryRq1.SetAttribute("requestID", "1");

            strXML = inputXMLDoc.OuterXml;
            LogXml("PurchaseOrderRequest_" + fullName + ".xml", strXML);

            return strXML;
        }

#endregion

        #region Basic Generic Query Methods

        /// <summary>
        /// request is the element name of a query, such as "CustomerQueryRq". MetaDataOnly asks for
        /// the count and no records, and getCount reads it from the reply's retCount attribute.
        /// </summary>
        public virtual string buildDataCountQuery(string request)
        {
            XmlDocument XMLDoc = new XmlDocument();

            // build request elements
            XmlElement queryElement = buildRqEnvelope(XMLDoc, maxVersion);
            XmlElement qbxmlRqElement = XMLDoc.CreateElement(request);
            qbxmlRqElement.SetAttribute("metaData", "MetaDataOnly");
            queryElement.AppendChild(qbxmlRqElement);

            return XMLDoc.OuterXml; // returns the query only, so that it can wrapped up into a processRequestFromQB method.

        }
        /// <summary>
        /// doc must be empty, because the declaration, processing instruction and QBXML root are
        /// appended straight to it. The caller appends its request element to the returned
        /// QBXMLMsgsRq. The result reads &lt;?xml version="1.0"?&gt;&lt;?qbxml
        /// version="13.0"?&gt;&lt;QBXML&gt;&lt;QBXMLMsgsRq onError="stopOnError"&gt;…
        /// </summary>
        private XmlElement buildRqEnvelope(XmlDocument doc, string maxVer)
        {
            doc.AppendChild(
                doc.CreateXmlDeclaration("1.0", null, null));

            // The version comes from the maxVer argument, which every caller passes as maxVersion.
            doc.AppendChild(
                doc.CreateProcessingInstruction("qbxml", "version=\"" + maxVer + "\""));

            XmlElement qbXML = doc.CreateElement("QBXML");
            doc.AppendChild(qbXML);

            XmlElement qbXMLMsgsRq = doc.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            // Every envelope already carries stopOnError, so the builders that set it again leave
            // the value unchanged.
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

            return qbXMLMsgsRq;
        }
        
        /// <summary>
        /// Gives year-month-day with month and day padded to two digits: month 3 and day 5 become
        /// "03" and "05". The year is not padded.
        /// </summary>
        private string getDateString(DateTime dt)
        {
            string year = dt.Year.ToString();
            string month = dt.Month.ToString();
            if (month.Length < 2) month = "0" + month;
            string day = dt.Day.ToString();
            if (day.Length < 2) day = "0" + day;
            return year + "-" + month + "-" + day;
        }

        /// <summary>
        /// Appends "T" and a two-digit, 24-hour time to getDateString: hour 7, minute 8 and second
        /// 9 give "…T07:08:09".
        /// </summary>
        private string getDateTimeString(DateTime dt)
        {
            string hour = dt.Hour.ToString("00");
            string minute = dt.Minute.ToString("00");
            string second = dt.Second.ToString("00");
            return getDateString(dt) + "T" + hour + ":" + minute + ":" + second;
        }

        /// <summary>
        /// Writes the name and then the XML as two trace lines, only when doXmlTracing is on.
        /// </summary>
        private void LogXml(string name, string xmlData)
        {
            if (doXmlTracing == true)
            {
                Trace.WriteLine(name + ":");
                Trace.WriteLine(xmlData);
            }
        }
        
        /// <summary>
        /// Builds a metadata-only query for request, sends it and returns the parsed count, or -1
        /// on any failure.
        /// </summary>
        public int getCount(string request)
        {
            // If processRequestFromQB fails it returns null, and loading null throws inside
            // parseRsForCount, which then returns -1.
            string response_msg = processRequestFromQB(buildDataCountQuery(request));
            return parseRsForCount(response_msg, request);
        }

        /// <summary>
        /// Returns -1 when the reply cannot be loaded, has no matching response element, or lacks a
        /// numeric retCount.
        /// </summary>
        protected virtual int parseRsForCount(string xml, string request)
        {
            int count = -1;
            try
            {
                XmlDocument tempdoc = new XmlDocument();
                // With no resolver, the loader fetches no external resources named in the reply.
                tempdoc.XmlResolver = null;
                tempdoc.LoadXml(xml);

                // Derives the response tag from the request name: "CustomerQueryRq" becomes
                // "CustomerQueryRs". Replace changes every "Rq" in the name, not just the suffix.
                string responseTag = request.Replace("Rq", "Rs");
                XmlNodeList tList = tempdoc.GetElementsByTagName(responseTag);

                // Only the first matching element is read; if there is none, Item(0) is null and
                // the exception path returns -1.
                count = Convert.ToInt32((tList.Item(0)).Attributes.GetNamedItem("retCount").Value);
            }
            catch (Exception x)
            {
                Trace.TraceError("Error encountered: " + x.Message);
                count = -1;
            }
            return count;
        }

        /// <summary>
        /// Returns the raw reply text, or null on any failure, which is only traced. statusCode and
        /// statusMsg are updated only when the whole path below resolves.
        /// </summary>
        public string processRequestFromQB(string request)
        {
            try
            {
                string temp = rp.ProcessRequest(ticket, request);

                XmlDocument tempdoc = new XmlDocument();
                tempdoc.XmlResolver = null;
                tempdoc.LoadXml(temp);
                // Reads the status by position. The reply must start with the XML declaration,
                // followed by the QBXML element; QBXMLMsgsRs is its first child, and the first
                // response element under that holds the status. Any other layout throws here and
                // returns null even though the request was already processed. Only the first
                // response's status is kept.
                XmlNode statusInfo = tempdoc.FirstChild.NextSibling.FirstChild.FirstChild;
                XmlAttribute responseStatusCode = statusInfo.Attributes["statusCode"];
                // int.Parse throws if statusCode is missing or not a number, and the catch then
                // returns null.
                statusCode = int.Parse(responseStatusCode.Value);
                XmlAttribute responseStatusMessage = statusInfo.Attributes["statusMessage"];
                statusMsg = responseStatusMessage.Value;

                return temp;
            }
            catch (Exception e)
            {
                Trace.TraceError("Error encountered: " + e.Message);
                return null;
            }
        }

        #endregion

        #region Customer Query Functions

        /// <summary>
        /// Returns one row per customer: FullName, TimeCreated, ListID, EditSequence, IsActive.
        /// Nothing here catches exceptions, so a malformed reply or a missing statusCode throws to
        /// the caller.
        /// </summary>
        public List<string[]> parseCustomerQueryRs(string xml, int count)
        {
            List<string[]> customers = new List<string[]>();

            // This line reads the text string into an XML navigator structure.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs in the reply are parsed, and with a null resolver no external part of them is
            // fetched.
            readerSettings.DtdProcessing = DtdProcessing.Parse;
            readerSettings.XmlResolver = null;
            XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(xml), readerSettings));

            XPathNavigator nav = doc.CreateNavigator();

            // Skip past the root (we know what it is already, it's a QBXML document)
            if (nav != null) nav.MoveToFirstChild();

            bool bSuccess = true;
            int i = 0;

            // Collects the fields of the customer being read; it is created when the first known
            // field appears and reset after the row is added.
            string[] values = null;

            // Walks the tree with one navigator: container elements step into their first child
            // and fields step to the next sibling. The loop stops at the first move that fails,
            // and the rows gathered so far are returned.
            while (bSuccess)
            {
                // After the root, the first child reached may be the qbxml processing instruction;
                // its name matches no case, so the default step moves on to the QBXML element.
                string nodeName = nav.LocalName;
                switch (nodeName)
                {
                    case "QBXML":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "QBXMLMsgsRs":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "CustomerQueryRs":
                        string responseStatusCode = nav.GetAttribute("statusCode", "");
                        statusMsg = nav.GetAttribute("statusMessage", "");
                        // int.Parse throws when statusCode is absent or not numeric, and the
                        // exception leaves this method.
                        statusCode = int.Parse(responseStatusCode);
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "CustomerRet":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "FullName":
                        if (values == null) values = new string[5];
                        values[0] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "TimeCreated":
                        if (values == null) values = new string[5];
                        values[1] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "ListID":
                        if (values == null) values = new string[5];
                        values[2] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "EditSequence":
                        if (values == null) values = new string[5];
                        values[3] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;

                    // IsActive closes a row: the row is added, and the navigator climbs to
                    // CustomerRet and moves to the next one, so any fields after IsActive in a
                    // customer are skipped. After the last customer, MoveToNext fails and the loop
                    // ends.
                    case "IsActive":
                        if (values == null) values = new string[5];
                        values[4] = nav.Value.Trim();
                        i++;
                        customers.Add(values);
                        values = null;
                        bSuccess = nav.MoveToParent();
                        bSuccess = nav.MoveToNext();
                        break;

                    // These blocks are entered so that their child lines reach the address cases
                    // below.
                    case "BillAddress":
                    case "ShipAddress":
                    case "CurrencyRef":
                        bSuccess = nav.MoveToFirstChild();
                        break;

                    // This is adding the Address together into one string, rather than breaking them up.
                    case "Addr1":
                    case "Addr2":
                    case "Addr3":
                    case "Addr4":
                    case "Addr5":
                    case "City":
                    case "State":
                    case "PostalCode":
                        // Address lines are appended to values[0], the FullName slot, separated by
                        // CRLF: FullName "Ann", Addr1 "1 Main" and City "Leeds" give "Ann\r\n1
                        // Main\r\nLeeds".
                        values[0] = values[0] + "\r\n" + nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;

                    // Any other element is skipped by moving to its next sibling.
                    default:
                        bSuccess = nav.MoveToNext();
                        break;
                }
            }
            return customers;
        }

        #endregion

        #region Purchase Order Query Functions

        /// <summary>
        /// Returns one row per purchase order: TxnID, TimeCreated, TxnNumber, EditSequence,
        /// IsManuallyClosed. It walks the reply the same way parseCustomerQueryRs does, with the
        /// same handling of the status and exceptions.
        /// </summary>
        public List<string[]> parsePurchaseOrderQueryRs(string xml, int count)
        {
            List<string[]> purchaseOrders = new List<string[]>();

            // This line reads the text string into an XML navigator structure.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Parse;
            readerSettings.XmlResolver = null;
            XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(xml), readerSettings));

            XPathNavigator nav = doc.CreateNavigator();

            // Skip past the root (we know what it is already, it's a QBXML document)
            if (nav != null) nav.MoveToFirstChild();

            bool bSuccess = true;
            int i = 0;

            string[] values = null;

            // Unlike the customer walk, a failed move at the end of a BillAddress, ShipAddress or
            // CurrencyRef block climbs back out. After the last line of ShipAddress, for example,
            // the walk goes on at the sibling after ShipAddress. Any other failed move ends the
            // loop.
            while (bSuccess)
            {
                string nodeName = nav.LocalName;
                switch (nodeName)
                {
                    case "QBXML":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "QBXMLMsgsRs":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "PurchaseOrderQueryRs":
                        string responseStatusCode = nav.GetAttribute("statusCode", "");
                        statusMsg = nav.GetAttribute("statusMessage", "");
                        statusCode = int.Parse(responseStatusCode);
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "PurchaseOrderRet":
                        bSuccess = nav.MoveToFirstChild();
                        break;
                    case "TxnID":
                        if (values == null) values = new string[5];
                        values[0] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "TimeCreated":
                        if (values == null) values = new string[5];
                        values[1] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "TxnNumber":
                        if (values == null) values = new string[5];
                        values[2] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;
                    case "EditSequence":
                        if (values == null) values = new string[5];
                        values[3] = nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;

                    // IsManuallyClosed closes a row in the same way IsActive does for customers,
                    // so fields after it in a purchase order are skipped.
                    case "IsManuallyClosed":
                        if (values == null) values = new string[5];
                        values[4] = nav.Value.Trim();
                        i++;
                        purchaseOrders.Add(values);
                        values = null;
                        bSuccess = nav.MoveToParent();
                        bSuccess = nav.MoveToNext();
                        break;

                    case "BillAddress":
                    case "ShipAddress":
                    case "CurrencyRef":
                        bSuccess = nav.MoveToFirstChild();
                        break;

                    // This is adding the Address together into one string, rather than breaking them up.
                    case "Addr1":
                    case "Addr2":
                    case "Addr3":
                    case "Addr4":
                    case "Addr5":
                    case "City":
                    case "State":
                    case "PostalCode":
                        // Address lines join values[0], which holds TxnID here, separated by CRLF.
                        values[0] = values[0] + "\r\n" + nav.Value.Trim();
                        bSuccess = nav.MoveToNext();
                        break;

                    default:
                        bSuccess = nav.MoveToNext();
                        break;
                }
                // After the last line of an address or currency block, go on after the block.
                if (!bSuccess && nav.MoveToParent() && (nav.LocalName == "BillAddress" || nav.LocalName == "ShipAddress" || nav.LocalName == "CurrencyRef"))
                    bSuccess = nav.MoveToNext();
            }
            // Rows are returned in the order the purchase orders appear in the reply.
            return purchaseOrders;
        }
#endregion 
    }
}
