/*
 * Runs the table services for sites, diagnostics, device risks and devices against a database kept
 * in a temporary file store, one store per test. The tests cover inserts and id assignment,
 * partial updates by property name, list updates and deletes, behaviour after failed writes, and a
 * few queries.
 */
using System.Collections.Generic;
using System.Linq;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Sites;
using dorvefen.services.Devices;
using dorvefen.services.Sites;
using Xunit;

namespace dorvefen.Tests.Services
{
    public class SqlServiceTests : System.IDisposable
    {
        private readonly TempStore temp = new TempStore();
        private readonly SitesService sites;

        public SqlServiceTests()
        {
            sites = new SitesService(temp.Store);
        }

        public void Dispose()
        {
            temp.Dispose();
        }

        /// <summary>
        /// Inserts a site for customer 1; Insert writes the new Id back onto the object, which
        /// later calls rely on.
        /// </summary>
        private Site Stored(string name = "A", string city = "Lyon")
        {
            var site = new Site { Name = name, City = city, CustomerId = 1 };
            sites.Insert(site);
            return site;
        }

        [Fact]
        public void InsertGivesAnIdAndUpdateRewritesTheRow()
        {
            var site = Stored();
            Assert.True(site.Id > 0);
            Assert.Equal("Lyon", sites.GetById(site.Id).City);

            site.City = "Nantes";
            sites.Update(site);
            Assert.Equal("Nantes", sites.GetById(site.Id).City);
            // A missing id returns null instead of throwing, and InsertAll reports success with
            // true.
            Assert.Null(sites.GetById(site.Id + 100));
            Assert.True(sites.InsertAll(new List<Site> { new Site(), new Site() }));
        }

        [Fact]
        public void UpdateOnlyWritesTheNamedPropertiesAndNothingWithoutNames()
        {
            var site = Stored();
            site.Name = "B";
            site.City = "Paris";
            sites.UpdateOnly(site, nameof(Site.Name));
            // Only Name was written, so the row becomes (B, Lyon) even though City was Paris in
            // memory.
            Assert.Equal(("B", "Lyon"), (sites.GetById(site.Id).Name, sites.GetById(site.Id).City));

            site.Name = "C";
            sites.UpdateOnly(site);
            // With no names, UpdateOnly writes nothing, so the row keeps B instead of C.
            Assert.Equal("B", sites.GetById(site.Id).Name);
        }

        [Fact]
        public void UpdateExceptWritesAllButTheNamedProperties()
        {
            var site = Stored();
            site.Name = "B";
            site.City = "Paris";
            sites.UpdateExcept(site, nameof(Site.Name));
            // UpdateExcept works the other way: naming Name writes only City, giving (A, Paris);
            // with no names it writes every property, so Name becomes B.
            Assert.Equal(("A", "Paris"), (sites.GetById(site.Id).Name, sites.GetById(site.Id).City));

            sites.UpdateExcept(site);
            Assert.Equal("B", sites.GetById(site.Id).Name);
        }

        [Fact]
        public async System.Threading.Tasks.Task ListUpdatesSkipItemsWithoutIdAndUseColumnNames()
        {
            var other = Stored("X");
            other.City = "Brest";
            // The first site was never inserted, so its Id is 0 and it is skipped; other still
            // gets City Brest.
            await sites.UpdateOnlyAsync(new List<Site> { new Site { City = "None" }, other }, nameof(Site.City));
            Assert.Equal("Brest", sites.GetById(other.Id).City);

            // Diagnostic.AuditType is stored in the column ProfilType.
            var diagnostics = new DiagnosticsService(temp.Store);
            var diagnostic = new Diagnostic { SiteId = other.Id, AuditType = 1 };
            diagnostics.Insert(diagnostic);
            diagnostic.AuditType = 3;
            // The property name is passed, and the service writes it to its mapped column.
            diagnostics.UpdateOnly(diagnostic, nameof(Diagnostic.AuditType));
            Assert.Equal(3, diagnostics.GetBySite(other.Id).AuditType);
        }

        [Fact]
        public async System.Threading.Tasks.Task DeleteCountsRowsAndDeleteAllStopsAtAMissingItem()
        {
            var first = Stored();
            // DeleteById returns the number of rows removed: 1, then 0 for the same id.
            Assert.Equal(1, sites.DeleteById(first.Id));
            Assert.Equal(0, sites.DeleteById(first.Id));

            var kept = Stored("K");
            // first is already gone, so the list delete returns false and kept is not deleted
            // either; deleted on its own, kept is removed and the call returns true.
            Assert.False(await sites.DeleteAllAsync(new List<Site> { first, kept }));
            Assert.NotNull(sites.GetById(kept.Id));
            Assert.True(await sites.DeleteAllAsync(new List<Site> { kept }));
            Assert.Null(sites.GetById(kept.Id));
        }

        [Fact]
        public async System.Threading.Tasks.Task FailedListWritesReportFailureAndLeaveNoTransactionOpen()
        {
            var site = Stored();
            // Another connection to the same file drops the table, so each list write below fails.
            new SitesService(temp.Store).ResetAndClose();
            // With the table dropped, the list delete reports false and the list update returns
            // without throwing.
            Assert.False(await sites.DeleteAllAsync(new List<Site> { site }));
            await sites.UpdateOnlyAsync(new List<Site> { site }, nameof(Site.City));

            // Once the table is back, a row this service inserts is committed for other connections.
            var other = new SitesService(temp.Store);
            // A separate service reads the row; if the failed writes had left a transaction open,
            // this insert would stay uncommitted and GetById would return null.
            Assert.NotNull(other.GetById(Stored("B").Id));
        }

        [Fact]
        public void DeleteByDeviceIdsKeepsEveryRowWhenAnIdCannotBeRead()
        {
            var risks = new DeviceRisksService(temp.Store);
            var risk = new DeviceRisque { DeviceId = 1 };
            risks.Insert(risk);

            // The ids are read as the deletes run; the second device is missing.
            risks.DeleteByDeviceIds(new[] { new Device { Id = 1 }, null }.Select(d => d.Id));
            Assert.NotNull(risks.GetById(risk.Id));
        }

        [Fact]
        public void TheWorstChildStatusReachesADeviceWhoseParentIdIsZero()
        {
            var devices = new DevicesService(temp.Store);
            var root = new Device { DeviceParentId = 0, TXRStatus = 1 };
            devices.Insert(root);
            devices.Insert(new Device { DeviceParentId = root.Id, TXRStatus = 3 });

            devices.SetWorstTXRChildren(root.Id);
            // The child's status 3 outranks the root's 1, and the root, whose DeviceParentId is 0,
            // takes it.
            Assert.Equal(3, devices.GetById(root.Id).TXRStatus);
        }

        [Fact]
        public void SitesToUploadAreTheCustomersUnlockedSitesWaitingForSynchro()
        {
            var waiting = (int)SiteStatus.WaitForSynchro;
            sites.InsertAll(new List<Site>
            {
                new Site { Name = "up", CustomerId = 7, SiteStatus = waiting },
                new Site { Name = "locked", CustomerId = 7, SiteStatus = waiting, IsLocked = true },
                new Site { Name = "synced", CustomerId = 7, SiteStatus = (int)SiteStatus.Synchronized },
                new Site { Name = "other", CustomerId = 8, SiteStatus = waiting },
            });

            // Of customer 7's sites, the locked one and the synchronized one are left out, leaving
            // only up; customer 8 has one waiting site.
            Assert.Equal("up", Assert.Single(sites.GetSitesToUpload(7)).Name);
            Assert.Equal(1, sites.CountSitesToUpload(8));
        }
    }
}
