using System;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// One activity as the scheduling engine reads it: an F# record with mutable fields, since a
    /// simulation progresses activities in place. Dates are minutes from the base date, and
    /// int.MaxValue in actualStartR or actualFinishR means no actual date.
    /// Packed fields (high bits named first):
    /// - predsOffset_activityType: (predsOffset &lt;&lt; 3) | (int)ActivityType.
    /// - exists_activityConstraint: bit 31 exists (on a virtual activity: made from a lag), bits
    ///   3-30 the constraint date, bits 0-2 the constraint kind + 1 (0 = none; kinds 0 and 1 bind the
    ///   start, the others the finish).
    /// - the flag byte: 1 hasSuspension, 2 hasExternalEarlyStart, 4 isConstrained,
    ///   8 wasStartedInFuture, 16 wasFinishedInFuture, 32 stableOnFinishMinutes, 64 isDissolved,
    ///   128 isExempt.
    /// </summary>
    [Serializable]
    public sealed class ActivityInputs : IEquatable<ActivityInputs>
    {
        public int id;
        public int calendarId;
        public int predsOffset_activityType;
        public int succsOffset;
        public int exists_activityConstraint;
        /// <summary>Remaining duration in working minutes.</summary>
        public int remainingDuration;
        public int actualStartR;
        public int actualFinishR;
        public byte hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;

        public ActivityInputs(int id, int calendarId, int predsOffset_activityType, int succsOffset, int exists_activityConstraint, int remainingDuration, int actualStartR, int actualFinishR, byte hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt)
        {
            this.id = id;
            this.calendarId = calendarId;
            this.predsOffset_activityType = predsOffset_activityType;
            this.succsOffset = succsOffset;
            this.exists_activityConstraint = exists_activityConstraint;
            this.remainingDuration = remainingDuration;
            this.actualStartR = actualStartR;
            this.actualFinishR = actualFinishR;
            this.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;
        }

        public bool Equals(ActivityInputs obj)
        {
            return obj != null
                && id == obj.id
                && calendarId == obj.calendarId
                && predsOffset_activityType == obj.predsOffset_activityType
                && succsOffset == obj.succsOffset
                && exists_activityConstraint == obj.exists_activityConstraint
                && remainingDuration == obj.remainingDuration
                && actualStartR == obj.actualStartR
                && actualFinishR == obj.actualFinishR
                && hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt == obj.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;
        }

        public override bool Equals(object obj)
        {
            return obj is ActivityInputs other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(HashCode.Combine(id, calendarId, predsOffset_activityType, succsOffset), exists_activityConstraint, remainingDuration, actualStartR, actualFinishR, hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt);
        }
    }
}
