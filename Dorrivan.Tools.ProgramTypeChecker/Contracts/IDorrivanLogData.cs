namespace Dorrivan.LogAnalyzer.Contracts
{
    /// <summary>
    /// Gemeinsame Sicht auf die Protokoll-Datensätze der Analyser (C45Log, MelaThermLog, PremiumLog, ProfiClassLog)
    /// </summary>
    public interface IDorrivanLogData
    {
        /// <summary>
        /// Echtes (freigaberelevantes) Programm laut Prüfsumme bzw. Protokollinhalt
        /// </summary>
        bool IsRealProgram { get; }

        /// <summary>
        /// Endezeit des Programms; leer solange das Programm nicht beendet ist
        /// </summary>
        string EndTime { get; }
    }

    /// <summary>
    /// Stufen, die die Analyser als int an LogTracer.WriteMessage übergeben
    /// </summary>
    public enum LogLevel
    {
        LogLevelInfo = 1,
        LogLevelError = 2
    }
}

namespace Dorrivan.LogAnalyzer.Contracts.Interfaces
{
    /// <summary>
    /// Stufen, die die Analyser als int an LogTracer.WriteMessage übergeben (0 Debug, 2 Error)
    /// </summary>
    public enum DorrivanLoggingLevelEnum
    {
        Verbose = 0,
        Error = 2
    }
}
