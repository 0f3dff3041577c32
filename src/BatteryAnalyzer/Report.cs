/*
 * Two enums: the problems a battery report read can hit, and health grades with Unknown first,
 * then Excellent through ReplaceSoon.
 */
namespace BatteryAnalyzer
{
    internal enum ReportProblem
    {
        NotFound,
        Folder,
        AccessDenied,
        Unreadable,
        Empty,
        TooLarge,
        Binary,
        Damaged,
        NotBatteryReport,
        Unrecognized,
        NoBatteryData
    }

    internal enum HealthStatus
    {
        /// <summary>
        /// Unknown is the first member, so it is the value of default(HealthStatus).
        /// </summary>
        Unknown,
        Excellent,
        Good,
        Worn,
        ReplaceSoon
    }
}
