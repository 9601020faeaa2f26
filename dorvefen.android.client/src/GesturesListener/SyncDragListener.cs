/*
 * Specializes the site drag listener for synchronization. It supplies a drag-area view id, an
 * optional view id to hide, and two transition drawables. The action is allowed only for sites
 * that can change their synchronization state, and it runs the view model's change-synchronization
 * command with the site.
 */
namespace dorvefen.android.client.GesturesListener
{ 
    using viewmodels.Sites;
    using viewmodels.sites;

    internal class SyncDragListener : BaseSiteDragListener
    {  
        protected override int ViewToShowId => Resource.Id.dragArea;
        protected override int? ViewToHideId => Resource.Id.ivTransition;
        protected override int FirstTransitionId => Resource.Drawable.transition_scale_progress_center_out;
        protected override int HighlightTransitionId => Resource.Drawable.transition_scale_progress;
         
        public SyncDragListener(SitesListViewModel viewModel) : base(viewModel)
        {
        }

        protected override bool IsActionPossible(SiteListItemViewModel site)
        {
            return site.CanChangeSynchronizationState;
        }

        protected override void PerformAction(SiteListItemViewModel currentSite)
        {
            viewModel.ChangeSynchronizationStateCommand.Execute(currentSite); 
        }
    }
}
