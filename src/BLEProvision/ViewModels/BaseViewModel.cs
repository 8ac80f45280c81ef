/*
 * Gives view models a title and busy flag stored through the inherited SetProperty. Initialize
 * hooks a page's Appearing and Disappearing events to two virtual methods that do nothing unless a
 * subclass overrides them.
 */
using System;
using Xamarin.Forms;

namespace MvvmHelpers
{
    public class BaseViewModel : ObservableObject
    {
        private string _title = string.Empty;
        private bool _isBusy;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Each call adds another subscription, so calling it twice for one page runs the handlers
        /// twice.
        /// </summary>
        public void Initialize(Page page)
        {
            page.Appearing += CurrentPageOnAppearing;
            page.Disappearing += CurrentPageOnDisappearing;
        }

        protected virtual void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
        }

        protected virtual void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
        }
    }
}
