/*
 * Lets a transaction commit past warnings but abandons it on any more severe failure.
 */
using Autodesk.Revit.DB;

namespace FenbeLio.Commands
{
    // Deletes warnings while keeping errors.
    // Returns Continue when only warnings were found (tolerable).
    // Returns ProceedWithRollBack when real errors exist (abort & roll back).
    internal class TraySplitFailureHandler : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            bool hasErrors = false;
            foreach (var fmsg in a.GetFailureMessages())
            {
                // Any non-warning severity sets the flag. The loop still goes on to delete the
                // remaining warnings.
                if (fmsg.GetSeverity() == FailureSeverity.Warning)
                    a.DeleteWarning(fmsg);
                else
                    hasErrors = true;
            }
            return hasErrors
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }
}
