/*
 * Supplies optional APPE delays: before opening the data channel and before reply 226.
 */
namespace Dorrivan.FtpServer
{
    #region using...
    #endregion

    public interface IServerOwner
    {
        int? GetVerzoegerungAPPE_VorOpenDataChannel();
        int? GetVerzoegerungAPPE_VorResponse226();
    }
}
