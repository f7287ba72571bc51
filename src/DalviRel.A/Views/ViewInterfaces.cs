/*
 * Declares the view contracts the view models work against. Every view is a WAF IView, and the
 * main window and the select-and-config dialog each pair with a view-model interface that exposes
 * its view.
 */
using DalviRel.I.BaseClasses;
using System;
using System.Collections.ObjectModel;
using System.Waf.Applications;

namespace DalviRel.A.Views
{
    public interface IMainWindow : IView
    {
        /// <summary>
        /// This has the same shape as Window.Closed, so MainWindow meets it without extra code.
        /// </summary>
        event EventHandler Closed;
    }

    public interface IMainWindowViewModel
    {
        IMainWindow View { get; }
    }

    public interface ILogWindow : IView
    {
    }

    public interface IScopeWindow : IView
    {
    }

    /// <summary>A dialog choosing one of the candidates and showing its view.</summary>
    public interface ISelectAndConfigView : IView
    {
    }

    public interface ISelectAndConfigViewModel
    {
        ISelectAndConfigView View { get; }

        /// <summary>
        /// Candidates has a setter, so the whole list may be replaced rather than only edited.
        /// </summary>
        ObservableCollection<CandidateView> Candidates { get; set; }

        CandidateView CurrentSelection { get; }
    }

    public interface IDeviceConnectionView : IView
    {
    }

    public interface IControllerAxisCollectionView : IView
    {
    }

    public interface IControllerAxisCollectionMonitorView : IView
    {
    }

    public interface ISingleAxisMotionView : IView
    {
    }
}
