/*
 * Wraps an FtpSite for display: the combined address text, a start or stop label that depends on
 * whether the site is running, and whether any of its possible accounts has DorrivanUser set. Every
 * getter copes with a missing site, returning null or false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Dorrivan.FtpServer;
using Dorrivan.SharedGUI;

namespace Dorrivan.FtpGUI
{
    public class VmSite : VmBase
    {
        private FtpSite _site;

        public VmSite() { }

        public VmSite(FtpSite s)
        {
            // A null site throws here; use the parameterless constructor to start without one.
            _site = s;
            _site.PropertyChanged += _site_PropertyChanged;
        }

        private void _site_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public FtpSite RefSite
        {
            get { return _site; }
            set
            {
                if (_site != null) _site.PropertyChanged -= _site_PropertyChanged;
                _site = value;
                if (_site != null) _site.PropertyChanged += _site_PropertyChanged;
                // The derived texts are announced together with RefSite.
                NotifyChanged(m => RefSite);
                NotifyChanged(m => IpAndPort);
                NotifyChanged(m => PossibleProcessText);
                NotifyChanged(m => SindDorrivanUserReferenziert);
            }
        }

        public string IpAndPort
        {
            get
            {
                try
                {
                    if (_site == null)
                        return null;

                    // For example, a TcpPort of 21 gives text ending in ":21".
                    return string.Format("{0}:{1}", _site.IpAddr, _site.TcpPort);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public bool SindDorrivanUserReferenziert
        {
            get
            {
                try
                {
                    // A missing or empty account list gives false without a search.
                    if (_site == null || _site.MoeglicheUserAccounts == null || _site.MoeglicheUserAccounts.Count == 0)
                        return false;

                    return _site.MoeglicheUserAccounts.Where(o => o.DorrivanUser).Any();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public string PossibleProcessText
        {
            get
            {
                if (_site == null)
                    return null;

                if (!_site.IsRunning)
                    return App.MLProv.GetValue("Schalter", "Starten");

                return App.MLProv.GetValue("Schalter", "Stoppen");
            }
        }
    }
}
