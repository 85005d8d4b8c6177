/*
 * Holds one account's credentials and settings read from a Firestore document; LoadDocument fills
 * the string fields, and GetCapital takes its value from clsExecution rather than from any field
 * here.
 */
using Google.Api;
using Google.Api.Gax;
using Google.Cloud.Firestore;
using Grpc.Core;
using System;
using System.Linq;

namespace calbeTia
{
    /// <summary>
	/// account data from a Firestore document
    /// </summary>
    public class ClsAccount
    {
        public string 會員 { get; set; }
        public string email { get; set; }
        public string APIKey { get; set; }
        public string Secret { get; set; }
        public string Broker { get; set; }
        public string BaseCoin { get; set; }
        public int Leverage { get; set; }
        public decimal MarginFraction { get; set; }
        public decimal MaintenanceMarginRequirement { get; set; }

        /// <summary>
        /// Returns clsExecution.GetAccountValue(), so the result is the same whichever account this
        /// instance holds.
        /// </summary>
        public decimal GetCapital()
        {
            return clsExecution.GetAccountValue();
        }

        public void LoadDocument(DocumentSnapshot doc)
        {
            var data = doc.ToDictionary();
            // Both 會員 and email take the document id. The four keys below must exist, or the
            // dictionary indexer throws KeyNotFoundException, and a null value becomes an empty
            // string.
            會員 = doc.Id;
            email = doc.Id;
            APIKey = Convert.ToString(data["APIKey"]);
            Secret = Convert.ToString(data["Secret"]);
            Broker = Convert.ToString(data["Broker"]);
            BaseCoin = Convert.ToString(data["BaseCoin"]);
        }
    }
}
