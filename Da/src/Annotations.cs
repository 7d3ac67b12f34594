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

    /// <summary>The views of the elements of a dataset's schedules: so far the views of its activities.</summary>
    [Serializable]
    public sealed class ScheduleElementViews
    {
        public ScheduleElementViews(ActivityViews activities)
        {
            this.activities = activities;
        }

        public ActivityViews activities { get; }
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

    /// <summary>The definition of a unified calendar changed: oldVersion and newVersion are its versions before and after (indexes into calendars.versions).</summary>
    [Serializable]
    public sealed class CalendarEdited
    {
        public CalendarEdited(int calendar, int oldVersion, int newVersion)
        {
            this.calendar = calendar;
            this.oldVersion = oldVersion;
            this.newVersion = newVersion;
        }

        public int calendar { get; }
        public int oldVersion { get; }
        public int newVersion { get; }
    }

    /// <summary>An activity moved from one unified calendar (oldCalendar) to another (newCalendar).</summary>
    [Serializable]
    public sealed class CalendarReassigned
    {
        public CalendarReassigned(int activity, int oldCalendar, int newCalendar)
        {
            this.activity = activity;
            this.oldCalendar = oldCalendar;
            this.newCalendar = newCalendar;
        }

        public int activity { get; }
        public int oldCalendar { get; }
        public int newCalendar { get; }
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

    /// <summary>The reported actual finish of an activity changed: before and after in minutes from the base date.</summary>
    [Serializable]
    public sealed class ActualFinishImproperlyChanged
    {
        public ActualFinishImproperlyChanged(int activity, FSharpValueOption<int> before, FSharpValueOption<int> after)
        {
            this.activity = activity;
            this.before = before;
            this.after = after;
        }

        public int activity { get; }
        public FSharpValueOption<int> before { get; }
        public FSharpValueOption<int> after { get; }
    }

    /// <summary>
    /// The remaining duration of an activity was revised: expected is what the period's simulation left it
    /// at by the period's finish, reported is what the after snapshot reports, and revision is reported less
    /// expected, all in working minutes.
    /// </summary>
    [Serializable]
    public sealed class ForecastDurationChanged
    {
        public ForecastDurationChanged(int activity, int revision, int expected, int reported)
        {
            this.activity = activity;
            this.revision = revision;
            this.expected = expected;
            this.reported = reported;
        }

        public int activity { get; }
        public int revision { get; }
        public int expected { get; }
        public int reported { get; }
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
