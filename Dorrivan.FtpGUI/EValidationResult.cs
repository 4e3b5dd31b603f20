/*
 * The result values of a validation step.
 */
namespace Dorrivan.FtpGUI
{
    /// <summary>
    /// Validation output
    /// </summary>
    public enum EValidationResult
    {
        /// <summary>
        /// All relevant data checked
        /// </summary>
        Finished,

        /// <summary>
        /// Apply subfolder changes 
        /// </summary>
        ApplyChanges 
    }
}
