/*
 * Lays out one ucFtpSite control per site view model in a uniform grid. It rebuilds that grid when
 * the control loads and again whenever the main view model reports a change to FtpServer or
 * FtpSites. Resizing also updates a scale factor on the main view model.
 */
namespace Dorrivan.FtpGUI
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using Dorrivan.Services.CommonInterfaces;
    using Dorrivan.SharedGUI;

    /// <summary>
    /// Interaktionslogik für UcSiteContainer.xaml
    /// </summary>
    public partial class ucSiteContainer
    {
        private readonly ILoggingServiceCommon _logging = App.LoggingService;
        /// <summary>
        /// Taken from App once, at construction; every handler below does nothing when it is null.
        /// </summary>
        private MainViewModel _mainVm = App.MainVm;

        public ucSiteContainer()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            /* starting with default internal size 500 (ufGridMain default 1x1, MinSize 300 (=changedSize 600 (Base 300) )*/
            if (_mainVm == null)
            {
                return;
            }

            // The scale is measured against a reference width of 500: a width of 1000 gives 2.0,
            // and a width of 250 gives 0.5.
            _mainVm.UniFormScale = sizeInfo.NewSize.Width / _mainVm.BreiteMatrixView;
        }

        private void InvokeResetContainer()
        {
            this.ResetContainerItems();
        }

        private int ResetContainerItems()
        {
            try
            {
                // The grid is cleared before the null check, so a missing site list leaves the
                // grid empty instead of showing stale site controls.
                ufGridMain.Children.Clear();

                if (_mainVm?.FtpSites == null)
                {
                    // Returns -2 when there are no view models, -1 on an exception, and 0 after
                    // every site has been added in the list's order.
                    return -2;
                }

                foreach (VmSite site in _mainVm.FtpSites)
                {
                    var siteControl = new ucFtpSite();
                    siteControl.DataContext = site;
                    ufGridMain.Children.Add(siteControl);
                }

                return 0;
            }
            catch (Exception ex)
            {
                _logging.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_mainVm == null)
            {
                return;
            }

            // The subscription happens at load time (once, however often the control is loaded), and
            // the grid is filled immediately so it does not wait for the first change notification.
            _mainVm.PropertyChanged -= this._mainVm_PropertyChanged;
            _mainVm.PropertyChanged += this._mainVm_PropertyChanged;
            ResetContainerItems();
        }

        private void _mainVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this._logging.Info(this.GetType(), MethodBase.GetCurrentMethod().Name + @" " + e.PropertyName);
            if (e.PropertyName == nameof(MainViewModel.FtpServer) || e.PropertyName == nameof(MainViewModel.FtpSites))
            {
                // BeginInvoke queues the rebuild on the control's dispatcher rather than running
                // it inside the change notification itself.
                Dispatcher.BeginInvoke(new Action(InvokeResetContainer));
            }
        }
    }
}
