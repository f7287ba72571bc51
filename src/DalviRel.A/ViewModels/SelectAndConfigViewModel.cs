/*
 * Backs a window that lists candidate views and tracks the one the user picks. Candidates and
 * CurrentSelection notify the view through UpdateProperty whenever they change; Description is a
 * plain auto-property, so later changes to it raise no notification.
 */
using DalviRel.A.Views;
using DalviRel.I.BaseClasses;
using MYLibrary.Bindings.Interfaces;
using System.Collections.ObjectModel;
using System.Waf.Applications;

namespace DalviRel.A.ViewModels
{
    public class SelectAndConfigViewModel : WindowViewModel<ISelectAndConfigView>, ISelectAndConfigViewModel
    {
        public SelectAndConfigViewModel(ISelectAndConfigView view) : base(view)
        {
        }

        public string Description { get; set; }

        private ObservableCollection<CandidateView> Candidates_;

        public ObservableCollection<CandidateView> Candidates
        {
            get { return Candidates_; }
            set { UpdateProperty(ref Candidates_, value); }
        }

        private CandidateView CurrentSelection_;

        public CandidateView CurrentSelection
        {
            get { return CurrentSelection_; }
            set { UpdateProperty(ref CurrentSelection_, value); }
        }
    }
}
