using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Web.Services;
using lanvaTro2Service;

namespace valsaDex
{
    /// <summary>
    /// Addressing lookup service over the pooled RentaTia connections. Every method answers with
    /// XML: success true with a handle or an address, or success false with the error.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class lanvaTro2Addressing : System.Web.Services.WebService
    {
        #region Web Methods

        /// <summary>
        /// Opens (or reuses) a connection to the dataset and returns its handle.
        /// </summary>
        [WebMethod]
        public string Initialize(string dataset, string ipAddress, string account, string client)
        {
            try
            {
                return string.Format("<initialize><success>true</success><handle>{0}</handle></initialize>", Connections.Initialize(dataset, ipAddress, account, client));
            }
            catch (System.Exception ex)
            {
                return ErrorResult("initialize", ex);
            }
        }

        /// <summary>
        /// Searches for an address with the given search type.
        /// </summary>
        [WebMethod]
        public string Search(int handle, Rentatia.ClientApi.SearchType searchType, string data, string user)
        {
            try
            {
                return AddressResult("search", Connections.Search(handle, searchType, data, user));
            }
            catch (System.Exception ex)
            {
                return ErrorResult("search", ex);
            }
        }

        /// <summary>
        /// Picks one item of an ambiguity list: key and item as a Search reply's ambiglist names them.
        /// </summary>
        [WebMethod]
        public string RefineSearch(int handle, string key, string item, string user)
        {
            try
            {
                return AddressResult("refinesearch", Connections.RefineSearch(handle, key, item, user));
            }
            catch (System.Exception ex)
            {
                return ErrorResult("refinesearch", ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// One element per result field, named by the field in lower case.
        /// </summary>
        private static string AddressResult(string root, Dictionary<string, string> results)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendFormat("<{0}><success>true</success><address>", root);
            foreach (KeyValuePair<string, string> field in results)
            {
                xml.AppendFormat("<{0}>{1}</{0}>", field.Key.ToLower(), Utils.EscapeString(field.Value));
            }
            xml.AppendFormat("</address></{0}>", root);
            return xml.ToString();
        }

        /// <summary>
        /// The number is the client library's last error for a RentatiaException, else 0.
        /// </summary>
        private static string ErrorResult(string root, System.Exception ex)
        {
            int number = 0;
            string message = ex.Message;
            RentatiaException rentatiaException = ex as RentatiaException;
            if (rentatiaException != null)
            {
                number = rentatiaException.RentatiaErrorNumber;
                if (!string.IsNullOrEmpty(rentatiaException.RentatiaErrorMessage))
                {
                    message = string.Format("{0} ({1})", message, rentatiaException.RentatiaErrorMessage);
                }
            }
            return string.Format("<{0}><success>false</success><error><number>{1}</number><message>{2}</message></error></{0}>",
                                 root, number, Utils.EscapeString(message));
        }

        #endregion
    }
}
