/*
 * Event arguments that carry a site id, set at construction; the private setter keeps it from
 * changing afterward.
 */
using System;

namespace dorvefen.crossplatform.core.Synchronization.Photo
{
    public class SiteSynchronizedEventArgs : EventArgs
    {
        public int SiteId { get; private set; }

        public SiteSynchronizedEventArgs(int siteId)
        {
            SiteId = siteId;
        }
    }
}
