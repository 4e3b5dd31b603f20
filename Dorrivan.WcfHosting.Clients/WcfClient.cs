/*
 * Pairs a registered client's name with the callback channel the server reaches it through; the
 * manager matches registrations on the name, and the channel is fixed at construction.
 */
namespace Dorrivan.WcfHosting.Clients
{
    public class WcfClient : Dorrivan.FtpServer.Base
    {
        private string _name;
        private IClientServiceContract _channel;

        public WcfClient(string name, IClientServiceContract channel)
        {
            _name = name;
            _channel = channel;
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public IClientServiceContract Channel
        {
            get
            {
                return _channel;
            }
        }
    }
}
