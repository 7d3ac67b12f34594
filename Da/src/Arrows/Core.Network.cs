using System.Collections.Generic;
using Drarotro;
using Drarotro.Scheduling;
using UtilFs.Collections;

namespace Da.Arrows
{
    public static partial class Core
    {
        /// <summary>
        /// The virtual network of a dataset from its unified relationships and the inputs of every
        /// snapshot: the activities first (virtual activity i is activity i), then a lag activity for
        /// each relationship with a lag in some snapshot, then a constraint activity for each
        /// activity with a dated constraint (not ALAP) in some snapshot, an external-early-start
        /// activity and a resume-date activity likewise. A relationship with a lag becomes two
        /// virtual relationships through its lag activity; a constraint, external early start or
        /// resume date is linked to its activity's start (FS), a finish constraint to its finish (FF).
        /// </summary>
        public static Types.VirtualNetworkSnapshot createVirtualNetwork<T>(int activityCount, Types.UnifiedRelationship[] relationships, ScheduleInputs<T>[] snapshots)
        {
            var hasLag = new bool[relationships.Length];
            var constraintBindsFinish = new bool?[activityCount];
            var hasExternalEarlyStart = new bool[activityCount];
            var hasResume = new bool[activityCount];
            foreach (ScheduleInputs<T> inputs in snapshots)
            {
                for (int r = 0; r < relationships.Length; r++)
                {
                    if ((inputs.predecessorRelationships.rawArrayUnsafe[r].exists_ignored_hasLag_unused_isFinal_relType_id & int.MinValue) != 0 && inputs.lags.rawArrayUnsafe[r] != 0)
                    {
                        hasLag[r] = true;
                    }
                }
                for (int a = 0; a < activityCount; a++)
                {
                    if ((inputs.activities.rawArrayUnsafe[a].exists_activityConstraint & int.MinValue) == 0)
                    {
                        continue;
                    }
                    ActivityConstraintType type = inputs.activityConstraints.rawArrayUnsafe[a].type;
                    if (constraintBindsFinish[a] == null && type != ActivityConstraintType.ASAP && type != ActivityConstraintType.ALAP)
                    {
                        constraintBindsFinish[a] = type == ActivityConstraintType.MF || type == ActivityConstraintType.FOOA;
                    }
                }
                foreach (int a in inputs.activityExternalEarlyStarts.Keys)
                {
                    hasExternalEarlyStart[a] = true;
                }
                foreach (KeyValuePair<int, System.ValueTuple<int, int>> suspension in inputs.activitySuspendResumeDates)
                {
                    if (suspension.Value.Item2 != int.MinValue)
                    {
                        hasResume[suspension.Key] = true;
                    }
                }
            }

            var activities = new List<Types.VirtualActivity>();
            var links = new List<Types.VirtualRelationship>();
            for (int a = 0; a < activityCount; a++)
            {
                activities.Add(new Types.VirtualActivity(a));
            }
            for (int r = 0; r < relationships.Length; r++)
            {
                Types.UnifiedRelationship relationship = relationships[r];
                if (hasLag[r])
                {
                    int lagActivity = activities.Count;
                    activities.Add(new Types.VirtualActivity((1 << 24) | r));
                    links.Add(new Types.VirtualRelationship(r, relationship.predecessor, lagActivity, relationship.relationshipType));
                    links.Add(new Types.VirtualRelationship(r, lagActivity, relationship.successor, relationship.relationshipType));
                }
                else
                {
                    links.Add(new Types.VirtualRelationship(r, relationship.predecessor, relationship.successor, relationship.relationshipType));
                }
            }
            void addDated(int kind, bool[] has)
            {
                for (int a = 0; a < activityCount; a++)
                {
                    if (has[a])
                    {
                        links.Add(new Types.VirtualRelationship(-1, activities.Count, a, RelationshipType.FinishToStart));
                        activities.Add(new Types.VirtualActivity((kind << 24) | a));
                    }
                }
            }
            for (int a = 0; a < activityCount; a++)
            {
                if (constraintBindsFinish[a] != null)
                {
                    links.Add(new Types.VirtualRelationship(-1, activities.Count, a, constraintBindsFinish[a].Value ? RelationshipType.FinishFinish : RelationshipType.FinishToStart));
                    activities.Add(new Types.VirtualActivity((2 << 24) | a));
                }
            }
            addDated(3, hasExternalEarlyStart);
            addDated(4, hasResume);
            return new Types.VirtualNetworkSnapshot(activities.Count, links.Count, new TypedIndexArray<Types.VirtualActivity>(activities.ToArray()), new TypedIndexArray<Types.VirtualRelationship>(links.ToArray()));
        }
    }
}
