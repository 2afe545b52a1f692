// A plain stand-in for QuickBooks: QuickBooks Desktop's qbXML request processor, a COM server
// that is not on these machines. The open company is the XML file named by the environment
// variable QB_COMPANY_FILE, holding CustomerRet and PurchaseOrderRet elements; changes are kept
// in memory and the file is not rewritten. Only the members that QBXmlManager calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace Interop.QBXMLRP2
{
    public class RequestProcessor2
    {
        private static readonly string[] versions = { "1.0", "2.0", "13.0" };
        private bool connected;
        private string sessionTicket;
        private XmlDocument company;

        public void OpenConnection(string appID, string appName)
        {
            // In this stub the call only sets a flag and ignores appID and appName, whereas the
            // real processor opens a connection to QuickBooks under that application name.
            connected = true;
        }

        /// <summary>
        /// Loads the company named by QB_COMPANY_FILE and returns the session's ticket.
        /// </summary>
        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (!connected) throw new COMException("BeginSession was called before OpenConnection.");
            // This stub ignores qbFileName and reqFileMode and takes the company from the
            // environment variable instead. The real processor opens the named company file, or,
            // given an empty name, the company open in QuickBooks.
            string path = Environment.GetEnvironmentVariable("QB_COMPANY_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new COMException("No company file is open (QB_COMPANY_FILE: \"" + path + "\").");
            company = new XmlDocument();
            company.Load(path);
            sessionTicket = Guid.NewGuid().ToString("B");
            return sessionTicket;
        }

        /// <summary>
        /// Always gives these three fixed versions, whereas the real processor reports the versions
        /// the installed QuickBooks supports.
        /// </summary>
        public string[] QBXMLVersionsForSession(string ticket)
        {
            CheckTicket(ticket);
            return versions;
        }

        public void EndSession(string ticket)
        {
            CheckTicket(ticket);
            sessionTicket = null;
        }

        public void CloseConnection()
        {
            connected = false;
        }

        private void CheckTicket(string ticket)
        {
            if (ticket == null || ticket != sessionTicket) throw new COMException("The ticket \"" + ticket + "\" is not valid.");
        }

        /// <summary>
        /// Answers each request in QBXMLMsgsRq with its Rs, in a reply that starts with the XML
        /// declaration, then QBXML and QBXMLMsgsRs.
        /// </summary>
        public string ProcessRequest(string ticket, string request)
        {
            CheckTicket(ticket);
            XmlDocument rq = new XmlDocument();
            rq.LoadXml(request);
            XmlNode pi = rq.SelectSingleNode("processing-instruction('qbxml')");
            string version = pi == null ? "" : Regex.Match(pi.Value, "version=\"([^\"]*)\"").Groups[1].Value;
            if (!versions.Contains(version)) throw new COMException("The qbXML version \"" + version + "\" is not supported.");

            XmlDocument rs = new XmlDocument();
            XmlNode msgsRs = rs.AppendChild(rs.CreateElement("QBXML")).AppendChild(rs.CreateElement("QBXMLMsgsRs"));
            foreach (XmlElement rqElement in rq.SelectNodes("/QBXML/QBXMLMsgsRq/*"))
            {
                XmlElement rsElement = rs.CreateElement(Regex.Replace(rqElement.Name, "Rq$", "") + "Rs");
                msgsRs.AppendChild(rsElement);
                if (rqElement.HasAttribute("requestID")) rsElement.SetAttribute("requestID", rqElement.GetAttribute("requestID"));
                switch (rqElement.Name)
                {
                    case "CustomerQueryRq":
                        Query(rqElement, rsElement, "CustomerRet", ret => Is(rqElement, "ListID", ret["ListID"])
                            && Is(rqElement, "FullName", ret["FullName"]) && IsActiveStatus(rqElement, ret) && IsModifiedInRange(rqElement, ret));
                        break;
                    case "PurchaseOrderQueryRq":
                        Query(rqElement, rsElement, "PurchaseOrderRet", ret => Is(rqElement, "FullName", ret["VendorRef"]["FullName"]));
                        break;
                    case "CustomerModRq":
                        ModCustomer(rqElement, rsElement);
                        break;
                    case "DataExtDefAddRq":
                        AddDataExtDef(rqElement, rsElement);
                        break;
                    case "DataExtModRq":
                        ModDataExt(rqElement, rsElement);
                        break;
                    // The real processor handles every qbXML request type; here only the five
                    // cases above do, and every other request gets an error status and no data.
                    default:
                        Status(rsElement, 3250, "The request " + rqElement.Name + " is not supported.");
                        break;
                }
            }
            return "<?xml version=\"1.0\" ?>" + rs.OuterXml;
        }

        private static void Status(XmlElement rs, int code, string message)
        {
            rs.SetAttribute("statusCode", code.ToString());
            rs.SetAttribute("statusSeverity", code == 0 ? "Info" : code == 1 ? "Warn" : "Error");
            rs.SetAttribute("statusMessage", message);
        }

        private static bool Is(XmlElement rq, string filter, XmlElement value)
        {
            return rq[filter] == null || value != null && rq[filter].InnerText == value.InnerText;
        }

        private static bool IsActiveStatus(XmlElement rq, XmlElement ret)
        {
            string status = rq["ActiveStatus"] == null ? "All" : rq["ActiveStatus"].InnerText;
            bool active = ret["IsActive"].InnerText == "true";
            return status == "All" || status == "ActiveOnly" && active || status == "InactiveOnly" && !active;
        }

        private static bool IsModifiedInRange(XmlElement rq, XmlElement ret)
        {
            DateTime modified = DateTime.Parse(ret["TimeModified"].InnerText, CultureInfo.InvariantCulture);
            return (rq["FromModifiedDate"] == null || modified >= DateTime.Parse(rq["FromModifiedDate"].InnerText, CultureInfo.InvariantCulture))
                && (rq["ToModifiedDate"] == null || modified <= DateTime.Parse(rq["ToModifiedDate"].InnerText, CultureInfo.InvariantCulture));
        }

        private void Query(XmlElement rq, XmlElement rs, string retName, Func<XmlElement, bool> matches)
        {
            int max = rq["MaxReturned"] == null ? int.MaxValue : int.Parse(rq["MaxReturned"].InnerText);
            List<XmlElement> found = company.DocumentElement.SelectNodes(retName).Cast<XmlElement>().Where(matches).Take(max).ToList();
            if (found.Count == 0) Status(rs, 1, "A query request did not find a matching object.");
            else Status(rs, 0, "Status OK");
            if (rq.GetAttribute("metaData") == "MetaDataOnly")
            {
                rs.SetAttribute("retCount", found.Count.ToString());
                return;
            }
            foreach (XmlElement ret in found) rs.AppendChild(Ret(ret, rq, rs.OwnerDocument));
        }

        /// <summary>
        /// A copy of the record for the reply: only the IncludeRetElement children when any are
        /// asked for, and the custom fields (DataExtRet) only for OwnerID 0.
        /// </summary>
        private static XmlElement Ret(XmlElement ret, XmlElement rq, XmlDocument rs)
        {
            XmlElement copy = (XmlElement)rs.ImportNode(ret, true);
            List<string> include = rq.SelectNodes("IncludeRetElement").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            bool ownerZero = rq["OwnerID"] != null && rq["OwnerID"].InnerText == "0";
            foreach (XmlElement child in copy.ChildNodes.OfType<XmlElement>().ToList())
            {
                if (child.Name == "DataExtRet" ? !ownerZero : include.Count > 0 && !include.Contains(child.Name)) copy.RemoveChild(child);
            }
            return copy;
        }

        private XmlElement Customer(string listID)
        {
            return company.DocumentElement.SelectNodes("CustomerRet").Cast<XmlElement>().FirstOrDefault(c => c["ListID"].InnerText == listID);
        }

        private XmlElement Definition(string name)
        {
            return company.DocumentElement.SelectNodes("DataExtDefRet").Cast<XmlElement>().FirstOrDefault(d => d["DataExtName"].InnerText == name);
        }

        private void ModCustomer(XmlElement rq, XmlElement rs)
        {
            XmlElement mod = rq["CustomerMod"];
            XmlElement ret = Customer(mod["ListID"].InnerText);
            if (ret == null)
            {
                Status(rs, 3120, "The customer \"" + mod["ListID"].InnerText + "\" cannot be found.");
                return;
            }
            if (ret["EditSequence"].InnerText != mod["EditSequence"].InnerText)
            {
                Status(rs, 3200, "The edit sequence \"" + mod["EditSequence"].InnerText + "\" is out-of-date.");
                return;
            }
            if (mod["IsActive"] != null) ret["IsActive"].InnerText = mod["IsActive"].InnerText;
            if (mod["Name"] != null)
            {
                string fullName = ret["FullName"].InnerText;
                ret["Name"].InnerText = mod["Name"].InnerText;
                ret["FullName"].InnerText = fullName.Substring(0, fullName.LastIndexOf(':') + 1) + mod["Name"].InnerText;
            }
            ret["EditSequence"].InnerText = (long.Parse(ret["EditSequence"].InnerText) + 1).ToString();
            ret["TimeModified"].InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            Status(rs, 0, "Status OK");
            rs.AppendChild(Ret(ret, rq, rs.OwnerDocument));
        }

        private void AddDataExtDef(XmlElement rq, XmlElement rs)
        {
            XmlElement add = rq["DataExtDefAdd"];
            if (Definition(add["DataExtName"].InnerText) != null)
            {
                Status(rs, 3100, "The name \"" + add["DataExtName"].InnerText + "\" is already in use.");
                return;
            }
            XmlElement def = company.CreateElement("DataExtDefRet");
            foreach (XmlNode child in add.ChildNodes) def.AppendChild(company.ImportNode(child, true));
            company.DocumentElement.AppendChild(def);
            Status(rs, 0, "Status OK");
            rs.AppendChild(rs.OwnerDocument.ImportNode(def, true));
        }

        private void ModDataExt(XmlElement rq, XmlElement rs)
        {
            XmlElement mod = rq["DataExtMod"];
            XmlElement def = Definition(mod["DataExtName"].InnerText);
            XmlElement customer = Customer(mod["ListObjRef"]["ListID"].InnerText);
            if (def == null || customer == null || !def.SelectNodes("AssignToObject").Cast<XmlNode>().Any(a => a.InnerText == mod["ListDataExtType"].InnerText))
            {
                Status(rs, 3120, "The field \"" + mod["DataExtName"].InnerText + "\" or the customer \"" + mod["ListObjRef"]["ListID"].InnerText + "\" cannot be found.");
                return;
            }
            XmlElement value = customer.SelectNodes("DataExtRet").Cast<XmlElement>().FirstOrDefault(d => d["DataExtName"].InnerText == def["DataExtName"].InnerText);
            if (value == null)
            {
                value = (XmlElement)customer.AppendChild(company.CreateElement("DataExtRet"));
                foreach (string name in new[] { "OwnerID", "DataExtName", "DataExtType" }) value.AppendChild(def[name].CloneNode(true));
                value.AppendChild(company.CreateElement("DataExtValue"));
            }
            value["DataExtValue"].InnerText = mod["DataExtValue"].InnerText;
            Status(rs, 0, "Status OK");
            rs.AppendChild(rs.OwnerDocument.ImportNode(value, true));
        }
    }
}
