using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace SPCommon
{
    ///<summary>
    /// Microsoft Graph（Microsoft 365 グループ一覧）
    ///</summary>
    public class GraphHelper
    {
        private const string GRAPH_RESOURCE = "https://graph.microsoft.com";

        /// <summary>
        /// DataContractJsonSerializer matches members by exact, case-sensitive name, so these field
        /// names must equal Graph's JSON property names.
        /// </summary>
        [DataContract]
        public class AadGroupModel
        {
            [DataMember]
            public string id;
            [DataMember]
            public string displayName;
            [DataMember]
            public string mail;
        }

        [DataContract]
        private class GroupPage
        {
            [DataMember(Name = "value")]
            public List<AadGroupModel> value = null;
            [DataMember(Name = "@odata.nextLink")]
            public string nextLink = null;
        }

        /// <summary>
        /// テナントの Microsoft 365 グループ一覧（全ページ）。失敗時は null
        /// </summary>
        public static async Task<List<AadGroupModel>> GetWebs_Grp_GraphApi()
        {
            try
            {
                // One token is requested for all pages.
                string token = GlobalConnectValues.connectValues.GetAccessToken(GRAPH_RESOURCE);
                List<AadGroupModel> groups = new List<AadGroupModel>();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(GroupPage));
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    string url = GRAPH_RESOURCE + "/v1.0/groups";
                    while (url != null)
                    {
                        // A non-success status throws and lands in the catch below, discarding
                        // pages already read.
                        string json = await client.GetStringAsync(url).ConfigureAwait(false);
                        GroupPage page;
                        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                        {
                            page = (GroupPage)js.ReadObject(ms);
                        }
                        if (page.value != null)
                        {
                            groups.AddRange(page.value);
                        }
                        // nextLink is a full URL; it is absent on the last page, which ends the
                        // loop.
                        url = page.nextLink;
                    }
                }
                return groups;
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Graph: groups");
                // Null, not an empty list, so callers can tell a failure from a tenant without
                // groups.
                return null;
            }
        }
    }
}
