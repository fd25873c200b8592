// Stand-in for SharePoint's client library (CSOM), working on the stand-in tenant folder named by the
// environment variable SPSTUB_TENANT. Not Microsoft's code: written from its callers.
// This file: tenant administration (the site collections of the tenant), on the -admin host only.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class Tenant : ClientObject
    {
        private readonly ClientContext context;

        public Tenant(ClientContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        // Every host's root web and the webs directly under /sites/ and /teams/, from startIndex on.
        public SPOSitePropertiesEnumerable GetSiteProperties(int startIndex, bool includeDetail)
        {
            return new SPOSitePropertiesEnumerable(() =>
            {
                if (!context.IsAdminHost)
                    throw new ServerException("Tenant administration is only available on the tenant admin site (https://<tenant>-admin.sharepoint.com), not on " + context.Url + ".");
                return TenantFolder.SiteCollectionUrls().Skip(Math.Max(0, startIndex)).Select(u => new SiteProperties(u));
            });
        }
    }

    public class SPOSitePropertiesEnumerable : ClientObjectCollection<SiteProperties>
    {
        internal SPOSitePropertiesEnumerable(Func<IEnumerable<SiteProperties>> source) : base(source) { }
    }

    public class SiteProperties : ClientObject
    {
        internal SiteProperties(string url)
        {
            Url = url;
            MarkLoaded();
        }

        public string Url { get; }
    }
}
