using System;
using Microsoft.FSharp.Core;

namespace Annotations
{
    /// <summary>How the panes name an activity: its unified id, code and name.</summary>
    [Serializable]
    public sealed class ActivityView
    {
        public ActivityView(int id, string code, string name)
        {
            this.id = id;
            this.code = code;
            this.name = name;
        }

        public int id { get; }
        public string code { get; }
        public string name { get; }

        /// <summary>Stands for no activity.</summary>
        public static readonly ActivityView none = new ActivityView(-1, "", "");
    }

    /// <summary>The view of each activity of a dataset, by unified activity id.</summary>
    [Serializable]
    public sealed class ActivityViews
    {
        public ActivityViews(ActivityView[] views)
        {
            this.views = views;
        }

        public ActivityView[] views { get; }

        public ActivityView GetActivityView(FSharpValueOption<int> activityIdx)
        {
            return activityIdx.IsSome ? views[activityIdx.Value] : ActivityView.none;
        }
    }

    /// <summary>The views of the elements of a dataset's schedules: egj its activities.</summary>
    [Serializable]
    public sealed class ScheduleElementViews
    {
        public ScheduleElementViews(ActivityViews egj)
        {
            this.egj = egj;
        }

        public ActivityViews egj { get; }
    }

    public static class ScheduleElementViewsModule
    {
        /// <summary>
        /// The views of a loaded dataset: each activity named by the code and name it has in the
        /// last snapshot that holds it.
        /// </summary>
        public static ScheduleElementViews create(ScheduleCaching.LoadedDataset dataset)
        {
            var views = new ActivityView[dataset.unifiedSchedule.counts.activitiesCount];
            foreach (ScheduleCaching.Schedule schedule in dataset.schedules.rawArrayUnsafe)
            {
                Drarotro.Activity[] activities = schedule.Activities.rawArrayUnsafe;
                for (int a = 0; a < activities.Length; a++)
                {
                    int id = schedule.ActivityIds.rawArrayUnsafe[a];
                    views[id] = new ActivityView(id, activities[a].Code, activities[a].Name);
                }
            }
            return new ScheduleElementViews(new ActivityViews(views));
        }
    }

    /// <summary>An event that a period's snapshots imply, with the period (index) it belongs to.</summary>
    [Serializable]
    public sealed class AnnotatedEvent<TEvent>
    {
        public AnnotatedEvent(int periodIdx, TEvent @event)
        {
            this.periodIdx = periodIdx;
            this.@event = @event;
        }

        public int periodIdx { get; }
        public TEvent @event { get; }
    }

    /// <summary>The definition of unified calendar bxd changed from version bxe to version bxg (indexes into calendars.versions).</summary>
    [Serializable]
    public sealed class CalendarEdited
    {
        public CalendarEdited(int bxd, int bxe, int bxg)
        {
            this.bxd = bxd;
            this.bxe = bxe;
            this.bxg = bxg;
        }

        public int bxd { get; }
        public int bxe { get; }
        public int bxg { get; }
    }

    /// <summary>Activity bxi moved from unified calendar bxj to bxk.</summary>
    [Serializable]
    public sealed class CalendarReassigned
    {
        public CalendarReassigned(int bxi, int bxj, int bxk)
        {
            this.bxi = bxi;
            this.bxj = bxj;
            this.bxk = bxk;
        }

        public int bxi { get; }
        public int bxj { get; }
        public int bxk { get; }
    }

    /// <summary>The reported actual start of an activity changed: before and after in minutes from the base date.</summary>
    [Serializable]
    public sealed class ActualStartImproperlyChanged
    {
        public ActualStartImproperlyChanged(int activity, FSharpValueOption<int> before, FSharpValueOption<int> after)
        {
            this.activity = activity;
            this.before = before;
            this.after = after;
        }

        public int activity { get; }
        public FSharpValueOption<int> before { get; }
        public FSharpValueOption<int> after { get; }
    }

    /// <summary>The reported actual finish of activity bxy changed from bxz to bya (minutes from the base date).</summary>
    [Serializable]
    public sealed class ActualFinishImproperlyChanged
    {
        public ActualFinishImproperlyChanged(int bxy, FSharpValueOption<int> bxz, FSharpValueOption<int> bya)
        {
            this.bxy = bxy;
            this.bxz = bxz;
            this.bya = bya;
        }

        public int bxy { get; }
        public FSharpValueOption<int> bxz { get; }
        public FSharpValueOption<int> bya { get; }
    }

    /// <summary>
    /// The remaining duration of activity byb was revised: byd is what the period's simulation left
    /// it at the period's finish, bye what the after snapshot reports and byc the revision (bye -
    /// byd), all in working minutes.
    /// </summary>
    [Serializable]
    public sealed class ForecastDurationChanged
    {
        public ForecastDurationChanged(int byb, int byc, int byd, int bye)
        {
            this.byb = byb;
            this.byc = byc;
            this.byd = byd;
            this.bye = bye;
        }

        public int byb { get; }
        public int byc { get; }
        public int byd { get; }
        public int bye { get; }
    }

    /// <summary>The external early start of an activity changed (minutes from the base date).</summary>
    [Serializable]
    public sealed class ExternalEarlyStartChanged
    {
        public ExternalEarlyStartChanged(int activity, FSharpValueOption<int> before, FSharpValueOption<int> after)
        {
            this.activity = activity;
            this.before = before;
            this.after = after;
        }

        public int activity { get; }
        public FSharpValueOption<int> before { get; }
        public FSharpValueOption<int> after { get; }
    }
}
