// Replacement for Microsoft's EWS Managed API (not served by any registry here), with only the members that the
// writer calls. ExchangeService sends each call as an XML request over HTTP to Url, carrying the OAuth token and
// the impersonated address; a refused or failed request throws.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        private ExchangeVersion m_enmVersion;

        public ExchangeService(ExchangeVersion p_enmVersion)
        {
            m_enmVersion = p_enmVersion;
            Timeout = 100000;
        }

        public Uri Url { get; set; }
        public OAuthCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// These three are only stored; the library writes traces when TraceEnabled is set and uses
        /// EnableScpLookup during autodiscover, but nothing here reads them.
        /// </summary>
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool EnableScpLookup { get; set; }

        public FindFoldersResults FindFolders(FolderId p_objParentFolderId, SearchFilter p_objSearchFilter, FolderView p_objView)
        {
            XElement objResponse = Execute(new XElement("FindFolder", new XAttribute("Traversal", "Shallow"),
                new XElement("IndexedPageFolderView", new XAttribute("MaxEntriesReturned", p_objView.PageSize)),
                new XElement("Restriction", p_objSearchFilter.ToXml()),
                new XElement("ParentFolderIds", p_objParentFolderId.ToXml())));
            FindFoldersResults objResults = new FindFoldersResults();
            foreach (XElement objFolder in objResponse.Element("Folders").Elements())
                objResults.Folders.Add(Folder.Read(this, objFolder));
            return objResults;
        }

        public void MoveItems(IEnumerable<ItemId> p_objItemIds, FolderId p_objDestinationFolderId)
        {
            Execute(new XElement("MoveItem", new XElement("ToFolderId", p_objDestinationFolderId.ToXml()),
                new XElement("ItemIds", p_objItemIds.Select(p_objId => p_objId.ToXml()))));
        }

        internal XElement Execute(XElement p_objOperation)
        {
            XElement objHeader = new XElement("Header", new XElement("RequestServerVersion", new XAttribute("Version", m_enmVersion)));
            if (ImpersonatedUserId != null)
                objHeader.Add(new XElement("ExchangeImpersonation", new XElement("ConnectingSID",
                    new XElement(ImpersonatedUserId.IdType.ToString(), ImpersonatedUserId.Id))));

            HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(Url);
            objRequest.Method = "POST";
            objRequest.ContentType = "text/xml; charset=utf-8";
            objRequest.KeepAlive = false;
            objRequest.Timeout = Timeout;
            if (Credentials != null)
                objRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Credentials.Token;
            using (Stream objStream = objRequest.GetRequestStream())
                new XElement("Envelope", objHeader, new XElement("Body", p_objOperation)).Save(objStream);

            XElement objResponse;
            // An HTTP error, such as a refused token, escapes as the WebException from
            // GetResponse, where the library wraps it in a ServiceRequestException.
            using (WebResponse objWebResponse = objRequest.GetResponse())
            using (Stream objStream = objWebResponse.GetResponseStream())
                objResponse = XElement.Load(objStream).Element("Body").Elements().First();
            // Every error answer becomes a ServiceResponseException holding only the message text;
            // unlike the library's, it carries no ErrorCode, and ServerBusyException is never
            // thrown.
            if ((string)objResponse.Attribute("ResponseClass") == "Error")
                throw new ServiceResponseException((string)objResponse.Element("MessageText"));
            return objResponse;
        }
    }

    public class OAuthCredentials
    {
        public OAuthCredentials(string p_strToken)
        {
            Token = p_strToken;
        }

        internal string Token { get; private set; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType p_enmIdType, string p_strId)
        {
            IdType = p_enmIdType;
            Id = p_strId;
        }

        public ConnectingIdType IdType { get; private set; }
        public string Id { get; private set; }
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public abstract class ServiceId
    {
        protected ServiceId(string p_strUniqueId)
        {
            UniqueId = p_strUniqueId;
        }

        public string UniqueId { get; private set; }

        internal abstract XElement ToXml();
    }

    public sealed class FolderId : ServiceId
    {
        private WellKnownFolderName? m_enmFolderName;

        public FolderId(string p_strUniqueId) : base(p_strUniqueId)
        {
        }

        public FolderId(WellKnownFolderName p_enmFolderName) : base(null)
        {
            m_enmFolderName = p_enmFolderName;
        }

        public static implicit operator FolderId(WellKnownFolderName p_enmFolderName)
        {
            return new FolderId(p_enmFolderName);
        }

        internal override XElement ToXml()
        {
            if (m_enmFolderName.HasValue)
                return new XElement("DistinguishedFolderId", new XAttribute("Id", m_enmFolderName.Value.ToString().ToLowerInvariant()));
            return new XElement("FolderId", new XAttribute("Id", UniqueId));
        }
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string p_strUniqueId) : base(p_strUniqueId)
        {
        }

        internal override XElement ToXml()
        {
            return new XElement("ItemId", new XAttribute("Id", UniqueId));
        }
    }

    public class PropertyDefinition
    {
        internal PropertyDefinition(string p_strUri)
        {
            Uri = p_strUri;
        }

        internal string Uri { get; private set; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("folder:DisplayName");
    }

    public abstract class SearchFilter
    {
        internal abstract XElement ToXml();

        public sealed class ContainsSubstring : SearchFilter
        {
            private PropertyDefinition m_objProperty;
            private string m_strValue;
            private ContainmentMode m_enmContainmentMode;
            private ComparisonMode m_enmComparisonMode;

            public ContainsSubstring(PropertyDefinition p_objProperty, string p_strValue, ContainmentMode p_enmContainmentMode, ComparisonMode p_enmComparisonMode)
            {
                m_objProperty = p_objProperty;
                m_strValue = p_strValue;
                m_enmContainmentMode = p_enmContainmentMode;
                m_enmComparisonMode = p_enmComparisonMode;
            }

            internal override XElement ToXml()
            {
                return new XElement("Contains", new XAttribute("ContainmentMode", m_enmContainmentMode), new XAttribute("ContainmentComparison", m_enmComparisonMode),
                    new XElement("FieldURI", new XAttribute("FieldURI", m_objProperty.Uri)), new XElement("Constant", new XAttribute("Value", m_strValue)));
            }
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            private LogicalOperator m_enmOperator;
            private SearchFilter[] m_objFilters;

            public SearchFilterCollection(LogicalOperator p_enmOperator, params SearchFilter[] p_objFilters)
            {
                m_enmOperator = p_enmOperator;
                m_objFilters = p_objFilters;
            }

            internal override XElement ToXml()
            {
                return new XElement(m_enmOperator.ToString(), m_objFilters.Select(p_objFilter => p_objFilter.ToXml()));
            }
        }
    }

    public class FolderView
    {
        public FolderView(int p_intPageSize)
        {
            PageSize = p_intPageSize;
        }

        /// <summary>
        /// Only the page size is kept; the library's view also has Offset, Traversal and a property
        /// set, while every FindFolder here is sent shallow from the first entry.
        /// </summary>
        public int PageSize { get; private set; }
    }

    public class FindFoldersResults
    {
        public FindFoldersResults()
        {
            Folders = new List<Folder>();
        }

        /// <summary>
        /// Only Folders is filled; the library's results also give TotalCount, MoreAvailable and
        /// NextPageOffset.
        /// </summary>
        public List<Folder> Folders { get; private set; }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string p_strMessage) : base(p_strMessage)
        {
        }
    }

    public class AutodiscoverLocalException : ServiceLocalException
    {
        public AutodiscoverLocalException(string p_strMessage) : base(p_strMessage)
        {
        }
    }

    /// <summary>An error that the server answered to a request.</summary>
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string p_strMessage) : base(p_strMessage)
        {
        }
    }

    public class ServerBusyException : ServiceResponseException
    {
        public ServerBusyException(string p_strMessage) : base(p_strMessage)
        {
        }
    }
}
