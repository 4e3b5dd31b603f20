/*
 * Keeps the list of registered GUI clients and broadcasts server events to each one over its
 * callback channel. RegisterNewClient takes the caller's channel from the current WCF operation,
 * replaces an entry with the same name, and refuses a new name when a client of the same GUI type
 * is already listed; UnRegisterClient and Close remove entries. AsyncServerPropertyChanged maps a
 * changed server object to the matching broadcast. Every broadcast walks the list under a lock on
 * the list itself, drops clients whose call throws, and returns 0, -2 if any client was dropped,
 * or -1 on an unexpected error.
 */
using Dorrivan.FtpServer;
using Dorrivan.Services.CommonInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorrivan.WcfHosting.Clients
{
    public class WcfClientsManager
    {
        /// <summary>
        /// Every catch block and the registration messages report through this logger.
        /// </summary>
        private readonly ILoggingServiceCommon _loggingService = null;
        /// <summary>
        /// Holds the registered clients and is also the lock object for every method that touches
        /// them; Close empties it with Clear, so the object all locks use stays the same.
        /// </summary>
        private List<WcfClient> _listWcfClients = new List<WcfClient>();

        public WcfClientsManager(ILoggingServiceCommon loggingService)
        {
            _loggingService = loggingService;

        }
        /// <summary>
        /// Returns the live list, not a copy; the lock covers only fetching the reference, so
        /// anything the caller does with it happens outside the lock.
        /// </summary>
        public List<WcfClient> ListWcfClients
        {
            get
            {
                lock (_listWcfClients)
                {
                    return _listWcfClients;
                }
            }
        }

        
        /// <summary>
        /// Types are tested in the order ClientConnection, FtpSite, Account, Server; a sender of
        /// any other type is ignored and still yields 0. The broadcasts' results are discarded, so
        /// dropped clients do not change the return value. A null sender makes the logging call
        /// throw, giving -1.
        /// </summary>
        public int AsyncServerPropertyChanged(object sender)
        {
            try
            {
                ExtLogging.Info(_loggingService, GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name, " sender = " + sender.ToString(), null);

                // Code that locks the same object cannot change it while it is being sent; each
                // broadcast takes the list lock inside this one.
                lock (sender)
                {
                    if (sender is ClientConnection)
                    {
                        ClientConnection cc = (ClientConnection)sender;

                        IndUpdateClientConnectionDataChanged(cc, true); // client signalisieren und true, da das Event PropertyChanged nicht nur bei connect/disconnect ausgelöst wird
                    }
                    else if (sender is FtpSite)
                    {
                        FtpSite s = (FtpSite)sender;
                        IndUpdateFtpSiteDataChanged(s);
                    }
                    else if (sender is Account)
                    {
                        Account a = (Account)sender;
                        IndUpdateAccountDataChanged(a);
                    }
                    else if (sender is Server)
                    {
                        Server s = (Server)sender;
                        IndUpdateServerDataChanged(s);
                    }

                }

                return 0; // alles ok
            }
            catch (Exception ex)
            {
                _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1; // FEHLER
            }
        }

        /// <summary>
        /// Bereinigung / Neustart
        /// </summary>
        /// <returns></returns>
        public int Close()
        {
            try
            {
                // Entries are dropped without calling any client, so none is told; until clients
                // register again, broadcasts reach nobody and IndCommonInformation returns 1.
                lock (_listWcfClients)
                {
                    _listWcfClients.Clear();
                }

                return 0; // alles ok
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Unlike the other broadcasts, this one returns 1 when no client is registered, before any
        /// channel is tried.
        /// </summary>
        public int IndCommonInformation(string context, string description, int level)
        {
            int retVal = 0; // alles ok
            try
            {

                lock (_listWcfClients)
                {
                    if (_listWcfClients.Count == 0)
                    {
                        return 1; // keine Clients / GUI's angemeldet

                    }
                    // RemoveAt(i--) steps the index back so the client shifted into the freed slot
                    // is not skipped: with A, B, C and B failing at i = 1, B is removed, i drops
                    // to 0, and the increment brings it back to 1, now C.
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            // The operations are one-way, so a throw here comes from sending on
                            // the channel, not from the client's handling of the message.
                            cl.Channel.IndCommonInformation(context, description, level);
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            // The -2 stays even if later clients succeed; it only tells the caller
                            // that at least one client was dropped.
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// The result of IndServerIsRunning is discarded, so this returns 0 even when clients were
        /// dropped during the broadcast.
        /// </summary>
        public int IndServerAndCommServiceStarted()
        {
            try
            {
                IndServerIsRunning();

                return 0; // alles ok
            }
            catch (Exception ex)
            {
                _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1; // FEHLER
            }
        }

        /// <summary>
        /// Tells every client the server is stopping; with an empty list the loop does nothing and
        /// the result is 0.
        /// </summary>
        public int IndServerIsFinishing()
        {
            int retVal = 0; // alles ok
            try
            {

                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            cl.Channel.IndServerIsFinishing();
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }

        }

        /// <summary>
        /// Also reached through IndServerAndCommServiceStarted; an empty list yields 0.
        /// </summary>
        public int IndServerIsRunning()
        {
            int retVal = 0; // alles ok
            try
            {


                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            cl.Channel.IndServerIsRunning();
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }

        }

        public int IndUpdateAccountDataChanged(Account account)
        {
            int retVal = 0; // alles ok
            try
            {
                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            // The null-conditional calls skip a null entry or null channel without
                            // an exception, so such an entry stays listed; broadcasts without them
                            // throw on it and drop it.
                            cl?.Channel?.IndUpdateAccountDataChanged(account);
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Each client receives the owning site from cc.OwnerFtpSite together with the connection,
        /// and the connect flag unchanged.
        /// </summary>
        public int IndUpdateClientConnectionDataChanged(ClientConnection cc, bool connect)
        {
            int retVal = 0; // alles ok
            try
            {
                
                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            cl.Channel.IndUpdateClientConnectionDataChanged(cc.OwnerFtpSite, cc, connect);
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public int IndUpdateFtpSiteDataChanged(FtpSite ftpSite)
        {
            int retVal = 0; // alles ok
            try
            {
                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            // Like the account broadcast, a null entry or channel is skipped and
                            // kept.
                            cl?.Channel?.IndUpdateFtpSiteDataChanged(ftpSite);
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public int IndUpdateServerDataChanged(FtpServer.Server s)
        {
            int retVal = 0; // alles ok
            try
            {

                lock (_listWcfClients)
                {
                    for (int i = 0; i < _listWcfClients.Count; i++)
                    {
                        WcfClient cl = _listWcfClients[i];
                        try
                        {
                            // Here a null entry or channel throws and is dropped like an
                            // unreachable client.
                            cl.Channel.IndUpdateServerDataChanged(s);
                        }
                        catch (Exception ex)
                        {
                            _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                            _listWcfClients.RemoveAt(i--); // Client antwortet nicht mehr: aus der Liste, die übrigen erhalten die Meldung
                            retVal = -2;
                        }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns 0 when registered, 1 when another GUI of the same type is already listed, -1 on
        /// any error. It must run inside a WCF service operation, because OperationContext.Current
        /// is null elsewhere and the callback lookup would then throw.
        /// </summary>
        public int RegisterNewClient(string name)
        {
            try
            {


                if (_listWcfClients == null)
                {
                    throw new Exception("_listWcfClients is NULL");
                }

                lock (_listWcfClients)
                {

                    // entferne alten client mit gleichem Namen, z.B  im Falle das der Client Absturtz und neu startet
                    List<WcfClient> l = _listWcfClients.Where<WcfClient>(m => m.Name == name).ToList();
                    // The same-name path skips the GUI-type check below. If more than one entry
                    // has that name, Single throws after the log line, nothing is removed or
                    // added, and the result is -1.
                    if (l.Any<WcfClient>())
                    {

                        WcfClient wcfClientOld = l.First<WcfClient>();
                        _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " WCF-Client (" + wcfClientOld.Name + ") existierte und wird/wurde aus der Liste entfernt");
                        _listWcfClients.Remove(l.Single<WcfClient>());

                    }
                    else
                    {
                        // The type is the leading characters of name, as many as the marker has:
                        // "FtpGui2" gives "FtpGui". FtpGui is tested before MontageGui, and a name
                        // with neither marker throws, giving -1.
                        string subString = name.Contains("FtpGui") ? name.Substring(0, "FtpGui".Length) : null;
                        if (string.IsNullOrEmpty(subString))
                        {
                            subString = name.Contains("MontageGui") ? name.Substring(0, "MontageGui".Length) : null;
                        }

                        if (string.IsNullOrEmpty(subString))
                        {
                            throw new Exception("GUI (" + name + ") konnte nicht über den Namen identifiziert werden!");
                        }

                        // Any listed name containing the type blocks the new one: with "FtpGui1"
                        // listed, "FtpGui2" gets 1 and is not added, while "MontageGui1" is
                        // accepted.
                        l = _listWcfClients.Where<WcfClient>(m => m.Name.Contains(subString)).ToList();

                        if (l.Any<WcfClient>())
                        {
                            _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " WCF-Client (" + name + ") kann nicht registriert werden, da eine weitere GUI gleichen Typs bereits registriert ist.");
                            return 1;
                        }
                    }

                    // The list lock is still held, so the checks above and this add act as one
                    // step for other code using the lock.
                    IClientServiceContract callback = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IClientServiceContract>();
                    _listWcfClients.Add(new WcfClient(name, callback));
                    _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " WCF-Client (" + name + ") (neu) registriert");

                }

                return 0; // alles ok
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;

            }

        }

        /// <summary>
        /// An unknown name also returns 0, with nothing logged. If more than one entry has the
        /// name, Single throws, nothing is removed, and the result is -1.
        /// </summary>
        public int UnRegisterClient(string name)
        {

            try
            {


                if (_listWcfClients == null)
                {
                    throw new Exception("_listWcfClients is NULL");
                }

                lock (_listWcfClients)
                {

                    // l is a deferred query; Single runs it to the end before Remove changes the
                    // list, so removing does not disturb the enumeration.
                    IEnumerable<WcfClient> l = _listWcfClients.Where<WcfClient>(o => o.Name == name);

                    if (l.Any<WcfClient>())
                    {
                        _listWcfClients.Remove(l.Single<WcfClient>());
                        _loggingService.Info(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " WCF-Client (" + name + ") abgemeldet");

                    }




                }

                return 0; // alles ok
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;

            }


        }

    }
}
