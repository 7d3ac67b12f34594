using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Drarotro.Xer;
using Microsoft.Data.Sqlite;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using UtilFs.Collections;

/// <summary>
/// The program's shared types (an F# module: callers import it with using static).
/// </summary>
public static partial class Types
{
    /// <summary>Where the program keeps its store.</summary>
    [Serializable]
    public sealed class Configuration
    {
        public Configuration(string databasePath)
        {
            this.DatabasePath = databasePath;
        }

        /// <summary>The SQLite file of Database.</summary>
        public string DatabasePath { get; }
    }

    /// <summary>
    /// The schedule tables of the XER files read so far, kept by path and code page for as long as
    /// the file keeps its size and modification time. Save writes those read since the last save to
    /// the store, where a later run finds them instead of reading the file again.
    /// </summary>
    public sealed class Caching
    {
        private sealed class Entry
        {
            internal long size;
            internal long modified;
            internal XerFile file;
            internal bool isSaved;
        }

        private readonly Configuration configuration;
        private readonly Dictionary<Tuple<string, int>, Entry> entries = new Dictionary<Tuple<string, int>, Entry>();

        public Caching(Configuration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// The tables of XerSchedules.scheduleTables from the file, read in the encoding. Throws
        /// XerFormatException for a file that cannot be read.
        /// </summary>
        public XerFile getScheduleTables(string path, Encoding encoding)
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                throw new XerFormatException(path, "the file does not exist");
            }
            long size = fileInfo.Length;
            long modified = fileInfo.LastWriteTimeUtc.Ticks;
            var key = Tuple.Create(Path.GetFullPath(path), encoding.CodePage);
            lock (entries)
            {
                if (entries.TryGetValue(key, out Entry entry) && entry.size == size && entry.modified == modified)
                {
                    return entry.file;
                }
            }
            var result = new Entry { size = size, modified = modified };
            byte[] stored = tryReadStored(key, size, modified);
            if (stored != null)
            {
                using (var reader = new StreamReader(new GZipStream(new MemoryStream(stored), CompressionMode.Decompress), Encoding.UTF8))
                {
                    result.file = XerReader.parse(path, reader, null);
                }
                result.isSaved = true;
            }
            else
            {
                result.file = XerReader.readTables(path, encoding, XerSchedules.scheduleTables);
            }
            lock (entries)
            {
                entries[key] = result;
            }
            return result.file;
        }

        /// <summary>Writes the tables read since the last save to the store.</summary>
        public FSharpAsync<Unit> Save()
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
            {
                var toSave = new List<Tuple<Tuple<string, int>, Entry>>();
                lock (entries)
                {
                    foreach (KeyValuePair<Tuple<string, int>, Entry> kv in entries)
                    {
                        if (!kv.Value.isSaved)
                        {
                            toSave.Add(Tuple.Create(kv.Key, kv.Value));
                        }
                    }
                }
                var rows = new List<Tuple<string, int, long, long, byte[]>>();
                foreach (Tuple<Tuple<string, int>, Entry> item in toSave)
                {
                    var buffer = new MemoryStream();
                    using (var writer = new StreamWriter(new GZipStream(buffer, CompressionLevel.Fastest), new UTF8Encoding(false)))
                    {
                        XerWriter.write(writer, item.Item2.file);
                    }
                    rows.Add(Tuple.Create(item.Item1.Item1, item.Item1.Item2, item.Item2.size, item.Item2.modified, buffer.ToArray()));
                }
                if (rows.Count > 0)
                {
                    Database.writeScheduleCache(configuration, rows);
                }
                lock (entries)
                {
                    foreach (Tuple<Tuple<string, int>, Entry> item in toSave)
                    {
                        item.Item2.isSaved = true;
                    }
                }
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Unit>(null);
            }));
        }

        private byte[] tryReadStored(Tuple<string, int> key, long size, long modified)
        {
            // The store only saves reading the file again: one that cannot be read is passed by.
            try
            {
                return Database.tryReadScheduleCache(configuration, key.Item1, key.Item2, size, modified);
            }
            catch (SqliteException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// What the program's parts share while it runs: the start's services (SetUp), the dialogs
    /// that ask the user, the store and the XER cache.
    /// </summary>
    public sealed class ApplicationContext
    {
        public ApplicationContext(SetUp setUp, Dialogs dialogs, Configuration configuration, Caching caching)
        {
            this.SetUp = setUp;
            this.Dialogs = dialogs;
            this.Configuration = configuration;
            this.Caching = caching;
        }

        public SetUp SetUp { get; }
        public Dialogs Dialogs { get; }
        public Configuration Configuration { get; }
        public Caching Caching { get; }
    }

    /// <summary>
    /// One project of an XER file, as the dataset screen lists it: projectId is proj_id, snapshotName the
    /// snapshot's name (the file's name) and gyt its data date.
    /// </summary>
    [Serializable]
    public sealed class ProjectInfoSDA
    {
        public ProjectInfoSDA(string projectId, string projectCode, string projectName, string snapshotName, DateTime gyt)
        {
            this.projectId = projectId;
            this.projectCode = projectCode;
            this.projectName = projectName;
            this.snapshotName = snapshotName;
            this.gyt = gyt;
        }

        public string projectId { get; }
        public string projectCode { get; }
        public string projectName { get; }
        public string snapshotName { get; }
        public DateTime gyt { get; }
    }

    /// <summary>A code page that XER files may be written in, with its group in the picker.</summary>
    public sealed class EncodingChoice
    {
        public EncodingChoice(string group, Encoding encoding)
        {
            this.Group = group;
            this.Encoding = encoding;
            this.Name = $"{encoding.EncodingName} ({encoding.CodePage})";
        }

        public string Group { get; }
        public string Name { get; }
        public Encoding Encoding { get; }
    }

    /// <summary>The code pages offered for XER files.</summary>
    public static readonly EncodingChoice[] encodings = createEncodings();

    private static EncodingChoice[] createEncodings()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var choices = new List<EncodingChoice>();
        void add(string group, params int[] codePages)
        {
            foreach (int codePage in codePages)
            {
                choices.Add(new EncodingChoice(group, Encoding.GetEncoding(codePage)));
            }
        }
        add("Unicode", 65001, 1200);
        add("Windows", 1252, 1250, 1251, 1253, 1254, 1255, 1256, 1257, 1258, 874);
        add("East Asian", 932, 936, 949, 950);
        add("ISO", 28591, 28592, 28595, 28597, 28605);
        add("DOS", 437, 850, 852, 866);
        return choices.ToArray();
    }

    /// <summary>A calendar as it is known across the snapshots of a dataset.</summary>
    [Serializable]
    public sealed class UnifiedCalendar
    {
        public UnifiedCalendar(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    /// <summary>
    /// One definition of a unified calendar: calendarIdx is its processed calendar (in
    /// UnifiedCalendars.processedCalendars) and calendarName the name the calendar had.
    /// </summary>
    [Serializable]
    public sealed class UnifiedCalendarVersion : IEquatable<UnifiedCalendarVersion>
    {
        public UnifiedCalendarVersion(int calendarIdx, string calendarName)
        {
            this.calendarIdx = calendarIdx;
            this.calendarName = calendarName;
        }

        public int calendarIdx { get; }
        public string calendarName { get; }

        public bool Equals(UnifiedCalendarVersion obj)
        {
            return obj != null && calendarIdx == obj.calendarIdx && string.Equals(calendarName, obj.calendarName);
        }

        public override bool Equals(object obj)
        {
            return obj is UnifiedCalendarVersion other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(calendarIdx, calendarName);
        }
    }

    /// <summary>
    /// The calendars of a dataset: calendar24HourId is the id of the 24-hour calendar, unifiedCalendars the calendars by
    /// unified calendar id, versions every version, and processedCalendars the processed calendar of each version.
    /// </summary>
    [Serializable]
    public sealed class UnifiedCalendars<TCal>
    {
        public UnifiedCalendars(int calendar24HourId, TypedIndexArray<UnifiedCalendar> unifiedCalendars, TypedIndexArray<UnifiedCalendarVersion> versions, TypedIndexArray<TCal> processedCalendars)
        {
            this.calendar24HourId = calendar24HourId;
            this.unifiedCalendars = unifiedCalendars;
            this.versions = versions;
            this.processedCalendars = processedCalendars;
        }

        public int calendar24HourId { get; }
        public TypedIndexArray<UnifiedCalendar> unifiedCalendars { get; }
        public TypedIndexArray<UnifiedCalendarVersion> versions { get; }
        public TypedIndexArray<TCal> processedCalendars { get; }
    }

    /// <summary>A relationship of the unified network: from the unified activity predecessor to successor.</summary>
    [Serializable]
    public readonly struct UnifiedRelationship
    {
        public UnifiedRelationship(int predecessor, int successor, Drarotro.RelationshipType relationshipType)
        {
            this.predecessor = predecessor;
            this.successor = successor;
            this.relationshipType = relationshipType;
        }

        public int predecessor { get; }
        public int successor { get; }
        public Drarotro.RelationshipType relationshipType { get; }
    }

    /// <summary>The relationships of the unified network, by relationship id.</summary>
    [Serializable]
    public sealed class UnifiedNetwork
    {
        public UnifiedNetwork(TypedIndexArray<UnifiedRelationship> relationships)
        {
            this.relationships = relationships;
        }

        public TypedIndexArray<UnifiedRelationship> relationships { get; }
    }

    [Serializable]
    public sealed class UnifiedCounts
    {
        public UnifiedCounts(int activitiesCount, int relationshipsCount)
        {
            this.activitiesCount = activitiesCount;
            this.relationshipsCount = relationshipsCount;
        }

        public int activitiesCount { get; }
        public int relationshipsCount { get; }
    }

    /// <summary>
    /// The activities, relationships and calendars of every snapshot of a dataset under one set of
    /// ids: an activity (a task code of a project) or a relationship keeps its id in every snapshot
    /// that has it, and each snapshot's ScheduleInputs is indexed by these ids.
    /// </summary>
    [Serializable]
    public sealed class UnifiedSchedule<TCal> : IEquatable<UnifiedSchedule<TCal>>
    {
        public UnifiedSchedule(UnifiedCounts counts, UnifiedNetwork network, VirtualNetworkSnapshot virtualNetwork, UnifiedCalendars<TCal> calendars)
        {
            this.counts = counts;
            this.network = network;
            this.virtualNetwork = virtualNetwork;
            this.calendars = calendars;
        }

        public UnifiedCounts counts { get; }
        public UnifiedNetwork network { get; }
        /// <summary>The virtual network of the arrows analysis, over every snapshot.</summary>
        public VirtualNetworkSnapshot virtualNetwork { get; }
        public UnifiedCalendars<TCal> calendars { get; }

        public bool Equals(UnifiedSchedule<TCal> obj, IEqualityComparer comp)
        {
            return obj != null
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, counts, obj.counts)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, network, obj.network)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, virtualNetwork, obj.virtualNetwork)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, calendars, obj.calendars);
        }

        public bool Equals(UnifiedSchedule<TCal> obj)
        {
            return Equals(obj, LanguagePrimitives.GenericEqualityComparer);
        }

        public override bool Equals(object obj)
        {
            return obj is UnifiedSchedule<TCal> other && Equals(other);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return HashCode.Combine(
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, counts),
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, network),
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, virtualNetwork),
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, calendars));
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
    }
}
