/*
 * Defines the value sets that scheduling data is classified by: activity, calendar, lag, progress,
 * link and resource kinds, plus activity constraints and statuses in the scheduling namespace.
 * Every type is a serializable enum whose first member is pinned to zero, so a default-initialized
 * field takes that member.
 */
using System;

namespace Drarotro
{
    [Serializable]
    public enum ActivityType
    {
        TaskDependent = 0,
        /// <summary>
        /// Later members take implicit sequential values, so StartMilestone is 1 and
        /// ProjectDedicatedLoe is 6; reordering or inserting members changes the numbers that
        /// serialization stores.
        /// </summary>
        StartMilestone,
        FinishMilestone,
        LevelOfEffort,
        WBSSummary,
        ResourceDependent,
        ProjectDedicatedLoe
    }
    [Serializable]
    public enum CalendarType
    {
        Base = 0,
        Project,
        Resource
    }
    [Serializable]
    public enum LagCalendarMode
    {
        PredecessorCalendar = 0,
        SuccessorCalendar,
        Calendar24Hour,
        ProjectDefaultCalendar
    }
    [Serializable]
    public enum PercentCompleteType
    {
        Duration = 0,
        Physical,
        Units
    }
    [Serializable]
    public enum ProgressedSchedulingMode
    {
        RetainedLogic = 0,
        ProgressOverride,
        ActualDates
    }
    [Serializable]
    public enum RelationshipType
    {
        /// <summary>
        /// FinishToStart is zero, so a default-initialized link is finish-to-start.
        /// </summary>
        FinishToStart = 0,
        StartStart,
        FinishFinish,
        StartFinish
    }

    [Serializable]
    public enum ResourceType
    {
        Labor = 0,
        NonLabor,
        Material
    }
    [Serializable]
    public enum StartToStartLagMode
    {
        EarlyStart = 0,
        ActualStart
    }
}

namespace Drarotro.Scheduling
{
    [Serializable]
    public enum ActivityConstraintType
    {
        ASAP = 0,
        MS,
        MF,
        SOOA,
        FOOA,
        ALAP
    }
    [Serializable]
    public enum ActivityStatus : byte
    {
        /// <summary>
        /// The enum is byte-backed, so its values run 0 to 2 and default(ActivityStatus) is
        /// NotStarted.
        /// </summary>
        NotStarted = 0,
        InProgress,
        Completed
    }
}
