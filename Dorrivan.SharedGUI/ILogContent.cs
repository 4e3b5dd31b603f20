/*
 * Declares one trace reader that fills a caller-supplied string array passed by ref and returns an
 * int.
 */
namespace Dorrivan.SharedGUI {
    
    
    /// <summary>
    /// Interface to create access methods to log files in the appropriate client.
    /// </summary>
    public interface ILogContent
    {
        int ReadTraces(bool local, ref string[] traces);
    }
}
