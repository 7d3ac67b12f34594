using System;
using System.Collections;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// One entry of an activity's predecessor (or successor) list. relatedId is the activity at the
    /// other end. The packed word, high bits first: bit 31 exists, bit 30 ignored, bit 29 hasLag,
    /// bit 28 unused, bit 27 isFinal, bits 25-26 the RelationshipType, bits 0-24 the relationship id.
    /// </summary>
    [Serializable]
    public readonly struct RelationshipInputs
    {
        public readonly int relatedId;
        public readonly int exists_ignored_hasLag_unused_isFinal_relType_id;

        public RelationshipInputs(int relatedId, int exists_ignored_hasLag_unused_isFinal_relType_id)
        {
            this.relatedId = relatedId;
            this.exists_ignored_hasLag_unused_isFinal_relType_id = exists_ignored_hasLag_unused_isFinal_relType_id;
        }
    }

    /// <summary>A constraint on an activity: its type and date (minutes from the base date).</summary>
    [Serializable]
    public readonly struct ActivityConstraint
    {
        public readonly ActivityConstraintType type;
        public readonly int date;

        public ActivityConstraint(ActivityConstraintType type, int date)
        {
            this.type = type;
            this.date = date;
        }
    }

    /// <summary>An activity's early start date set from outside the project (minutes from the base date).</summary>
    [Serializable]
    public sealed class ExternalEarlyStartDate
    {
        public ExternalEarlyStartDate(int date)
        {
            Date = date;
        }

        public int Date { get; }
    }

    /// <summary>
    /// How the forward pass runs: normally, or as part of a pass with an impulse. An F# union
    /// whose cases have no fields, so each case is a singleton and equality compares tags.
    /// </summary>
    [Serializable]
    public sealed class ForwardPassMode : IEquatable<ForwardPassMode>, IStructuralEquatable
    {
        public static class Tags
        {
            public const int Normal = 0;
            public const int WithImpulse = 1;
        }

        private ForwardPassMode(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ForwardPassMode Normal { get; } = new ForwardPassMode(Tags.Normal);
        public static ForwardPassMode WithImpulse { get; } = new ForwardPassMode(Tags.WithImpulse);

        public bool IsNormal => Tag == Tags.Normal;
        public bool IsWithImpulse => Tag == Tags.WithImpulse;

        public bool Equals(ForwardPassMode obj)
        {
            return obj != null && Tag == obj.Tag;
        }

        public bool Equals(ForwardPassMode obj, IEqualityComparer comp)
        {
            return Equals(obj);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            return obj is ForwardPassMode other && Equals(other);
        }

        public override bool Equals(object obj)
        {
            return obj is ForwardPassMode other && Equals(other);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return Tag;
        }

        public override int GetHashCode()
        {
            return Tag;
        }
    }
}
