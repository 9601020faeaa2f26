/*
 * Makes a zone that deletes sites. It fades in the recycle bin icon and uses the delete
 * transitions, allows only sites marked as deletable, and on a drop sends the site to the view
 * model's delete command.
 */
using Android.Graphics.Drawables;
using dorvefen.android.client.GesturesListener;
using dorvefen.viewmodels.Sites;
using dorvefen.viewmodels.sites;

namespace dorvefen.android.client.GesturesListener
{
    internal class BinDragListener : BaseSiteDragListener
    {
        protected override int ViewToShowId => Resource.Id.ivRecycleBin;
        protected override int FirstTransitionId => Resource.Drawable.delete_transition;
        protected override int HighlightTransitionId => Resource.Drawable.highlight_delete_transition;

        public BinDragListener(SitesListViewModel viewModel)
            : base(viewModel)
        {

        }

        protected override bool IsActionPossible(SiteListItemViewModel site)
        {
            return site.CanBeDeleted;
        }

        protected override void PerformAction(SiteListItemViewModel currentSite)
        {
            // The site goes to the command as its parameter.
            viewModel.DeleteSiteCommand.Execute(currentSite);
        }
    }
}
