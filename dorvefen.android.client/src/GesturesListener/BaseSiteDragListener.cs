/*
 * Shows drop-zone feedback and runs an action when a site item is dragged onto a zone. The dragged
 * site is found by reading the clip description label as a site id and looking it up in the view
 * model's Sites. When a drag starts and the subclass allows the action for that site, the zone
 * swaps in a transition background, fades one view in and an optional one out. The end of the drag
 * undoes these. Entering and exiting the zone play a shorter highlight transition, and a drop
 * hands the site to the subclass's PerformAction. The startBackground field records whether the
 * start changed anything, so the end restores only then.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using dorvefen.viewmodels.Sites;
using dorvefen.viewmodels.sites;
using System;
using System.Linq;

namespace dorvefen.android.client.GesturesListener
{
    /// <summary>
    /// Subclasses supply the drawable and view ids, the rule that decides whether the action
    /// applies to a site, and the action itself.
    /// </summary>
    internal abstract class BaseSiteDragListener : Java.Lang.Object, View.IOnDragListener
    {
        /// <summary>
        /// Durations in milliseconds: the short one is for the enter, exit and drop highlight, the
        /// long one for the start and end background, the icon one for alpha fades.
        /// </summary>
        private const int shortTransitionDuration = 200;
        private const int transitionDuration = 500;
        private const int iconTransitionDuration = 300;

        /// <summary>
        /// Non-null only between a start that passed IsActionPossible and the end; the end and drop
        /// branches use it as that flag.
        /// </summary>
        private TransitionDrawable startBackground;
        private View viewToHide;
        private View viewToShow;

        protected readonly SitesListViewModel viewModel;

        protected abstract int ViewToShowId { get; }
        /// <summary>
        /// Null means there is no view to fade out; subclasses override it to name one.
        /// </summary>
        protected virtual int? ViewToHideId => null;

        /// <summary>
        /// Both ids must name TransitionDrawable resources, since the background is cast to that
        /// type and transitioned.
        /// </summary>
        protected abstract int FirstTransitionId { get; }
        protected abstract int HighlightTransitionId { get; }

        protected abstract void PerformAction(SiteListItemViewModel currentSite);
        protected abstract bool IsActionPossible(SiteListItemViewModel site);

        protected BaseSiteDragListener(SitesListViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public bool OnDrag(View v, DragEvent e)
        {
            switch (e.Action)
            {
                case DragAction.Started:
                    // A missing clip description, a non-numeric label or an unknown id all skip
                    // the feedback, just as a site the subclass rejects does.
                    if (TryGetCurrentSite(e.ClipDescription, out SiteListItemViewModel started)
                        && IsActionPossible(started))
                    {
                        v.SetBackgroundResource(FirstTransitionId);
                        // Kept so the end can put this drawable back, because entering the zone
                        // replaces the background with the highlight transition.
                        startBackground = v.Background as TransitionDrawable;
                        startBackground.StartTransition(transitionDuration);

                        viewToShow = v.FindViewById<View>(ViewToShowId);
                        if (ViewToHideId.HasValue)
                        {
                            viewToHide = v.FindViewById<View>(ViewToHideId.Value);
                            Hide(viewToHide);
                        }

                        Show(viewToShow);
                    }
                    else
                    {
                        // Cleared so a rejected drag does not reuse the background from an earlier
                        // drag.
                        startBackground = null;
                    }

                    // Returning true from the start keeps this view registered for the rest of the
                    // drag's events.
                    return true;

                case DragAction.Ended:
                    if (startBackground != null)
                    {
                        // Restores the start drawable before reversing it. Otherwise the reverse
                        // would act on whatever highlight background entering the zone left in
                        // place.
                        v.Background = startBackground;

                        startBackground?.ReverseTransition(transitionDuration);

                        if (ViewToHideId.HasValue)
                        {
                            Show(viewToHide);
                        }
                        Hide(viewToShow);
                    }

                    return true;
                case DragAction.Entered:
                    if (TryGetCurrentSite(e.ClipDescription, out SiteListItemViewModel entered)
                        && IsActionPossible(entered))
                    {
                        // Replaces the zone's background with the highlight transition; the end of
                        // the drag swaps the start drawable back.
                        v.SetBackgroundResource(HighlightTransitionId);
                        (v.Background as TransitionDrawable).StartTransition(shortTransitionDuration);
                    }
                    return true;
                case DragAction.Exited:
                    if (TryGetCurrentSite(e.ClipDescription, out SiteListItemViewModel exited)
                        && IsActionPossible(exited))
                    {
                        (v.Background as TransitionDrawable)?.ReverseTransition(shortTransitionDuration);
                    }
                    return true;
                case DragAction.Drop:
                    // The highlight is reversed only when the start accepted this drag.
                    if (startBackground != null)
                    {
                        (v.Background as TransitionDrawable)?.ReverseTransition(shortTransitionDuration);
                    }

                    // A drop runs PerformAction for whatever site the clip label resolves to.
                    if (TryGetCurrentSite(e.ClipDescription, out SiteListItemViewModel currentSite))
                    {
                        PerformAction(currentSite);
                    }
                    // The value returned for a drop is the drop result Android reports when the
                    // drag ends.
                    return false;
                default:
                    return true;
            }
        }

        protected bool TryGetCurrentSite(ClipDescription clipDescription, out SiteListItemViewModel currentSite)
        {
            currentSite = null;
            // Example: label "42" parses to 42 and returns the first site whose Id is 42. A null
            // label or "abc" fails the parse and returns false with a null site.
            if (clipDescription != null && int.TryParse(clipDescription.Label, out int id))
            {
                currentSite = viewModel.Sites.FirstOrDefault(s => s.Id == id);
            }
            return currentSite != null;
        }

        private void Hide(View view)
        {
            view.Animate().Alpha(0).SetDuration(iconTransitionDuration);
        }

        private void Show(View view)
        {
            view.Animate().Alpha(1).SetDuration(iconTransitionDuration);
        }

    }
}
