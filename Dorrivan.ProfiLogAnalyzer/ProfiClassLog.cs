/*
 * Declares a mutable value type implementing IDorrivanLogData whose auto-properties only store
 * values that other code sets; it does no parsing or validation.
 */
namespace Dorrivan.ProfiLogAnalyzer
{
    using Dorrivan.LogAnalyzer.Contracts;

    /// <summary>
    /// Being a struct, assigning or passing an instance copies every property, so changing a copy
    /// leaves the original unchanged; a default instance has null strings and false flags.
    /// </summary>
    public struct ProfiClassLog : IDorrivanLogData
    {
        public string FilePath { get; set; }

        public string FileName { get; set; }

        public string FileExtension { get; set; }

        public string LogType { get; set; }

        public string Content { get; set; }

        public string ConvertedContent { get; set; }

        public string DeviceName { get; set; }

        public string DeviceTypeShort { get; set; }

        public string DeviceType { get; set; }

        public string LastAccess { get; set; }

        public bool NewLog { get; set; }

        public bool IsTextConverted { get; set; }

        public bool MelawinGrafik { get; set; }

        public string SerialNumber { get; set; }

        public string Batch { get; set; }

        public string TotalBatches { get; set; }

        public string Program { get; set; }

        /// <summary>
        /// Date, StartTime and EndTime are strings, so comparing or sorting them compares text, not
        /// times.
        /// </summary>
        public string Date { get; set; }

        public bool License { get; set; }

        public string GraphicData { get; set; }

        public string ErrorCode { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        public bool IsRealProgram { get; set; }

        public bool IsBprogram { get; set; }

    }
}
