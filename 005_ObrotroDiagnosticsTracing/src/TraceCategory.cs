/*
 * Defines twelve shared trace categories, each pairing an index, a display name, a
 * TraceCategoryIds value, a System.Diagnostics TraceEventType and an internal level. The private
 * constructor builds the shared instances from the index and name constants below. The public
 * constructor makes a custom-named category that reuses the Information index and leaves the other
 * three values at their defaults.
 */
using System;
using System.Diagnostics;

namespace Obrotro.Diagnostics.Tracing
{
    public sealed class TraceCategory
    {
        public readonly int Index;
        public readonly string Name;
        /// <summary>
        /// These two fields are public and not readonly, so a write through one of the shared
        /// static instances changes it for every caller.
        /// </summary>
        public TraceCategoryIds CategoryId;
        public TraceEventType EventType;
        /// <summary>
        /// Lower numbers go with the more severe categories: Critical is 0, Error 1, Warning 2,
        /// Information 5, Verbose 6, and the activity categories 9.
        /// </summary>
        internal readonly int Level;

        /// <summary>
        /// Equals the number of index constants, which run from 0 to 11, so an array indexed by
        /// Index needs this length.
        /// </summary>
        public const int Count = 12;

        public const int CriticalIndex = 0;
        public const int ErrorIndex = 1;
        public const int WarningIndex = 2;
        public const int InformationIndex = 3;
        public const int VerboseIndex = 4;
        public const int StartIndex = 5;
        public const int StopIndex = 6;
        public const int SuspendIndex = 7;
        public const int ResumeIndex = 8;
        public const int TransferIndex = 9;
        public const int PerformanceIndex = 10;
        public const int EntryExitIndex = 11;

        public const string CriticalName = "Critical";
        public const string ErrorName = "Error";
        public const string WarningName = "Warning";
        public const string InformationName = "Information";
        public const string VerboseName = "Verbose";
        public const string StartName = "Start";
        public const string StopName = "Stop";
        public const string SuspendName = "Suspend";
        public const string ResumeName = "Resume";
        public const string TransferName = "Transfer";
        public const string PerformanceName = "Performance";
        public const string EntryExitName = "EntryExit";

        public TraceCategory(string name)
        {
            // A custom category can't be told apart from Information by Index alone, and its Level
            // stays 0, the same value Critical uses.
            Index = InformationIndex;
            Name = name;
        }

        public override string ToString()
        {
            // For example, Warning renders as "Warning (2)".
            return $"{Name} ({Index})";
        }

        private TraceCategory(int index, string name, TraceCategoryIds categoryId, TraceEventType eventType, int level)
        {
            Index = index;
            Name = name;
            CategoryId = categoryId;
            EventType = eventType;
            Level = level;
        }

        public static readonly TraceCategory Critical = new TraceCategory(CriticalIndex, CriticalName, TraceCategoryIds.Error, TraceEventType.Critical, 0);
        public static readonly TraceCategory Error = new TraceCategory(ErrorIndex, ErrorName, TraceCategoryIds.Error, TraceEventType.Error, 1);
        public static readonly TraceCategory Warning = new TraceCategory(WarningIndex, WarningName, TraceCategoryIds.Warning, TraceEventType.Warning, 2);
        public static readonly TraceCategory Information = new TraceCategory(InformationIndex, InformationName, TraceCategoryIds.Information, TraceEventType.Information, 5);
        public static readonly TraceCategory Verbose = new TraceCategory(VerboseIndex, VerboseName, TraceCategoryIds.Verbose, TraceEventType.Verbose, 6);
        /// <summary>
        /// Start, Stop, Suspend, Resume and Transfer all use TraceCategoryIds.None and level 9;
        /// only their index, name and event type differ.
        /// </summary>
        public static readonly TraceCategory Start = new TraceCategory(StartIndex, StartName, TraceCategoryIds.None, TraceEventType.Start, 9);
        public static readonly TraceCategory Stop = new TraceCategory(StopIndex, StopName, TraceCategoryIds.None, TraceEventType.Stop, 9);
        public static readonly TraceCategory Suspend = new TraceCategory(SuspendIndex, SuspendName, TraceCategoryIds.None, TraceEventType.Suspend, 9);
        public static readonly TraceCategory Resume = new TraceCategory(ResumeIndex, ResumeName, TraceCategoryIds.None, TraceEventType.Resume, 9);
        public static readonly TraceCategory Transfer = new TraceCategory(TransferIndex, TransferName, TraceCategoryIds.None, TraceEventType.Transfer, 9);
        /// <summary>
        /// Performance and EntryExit report TraceEventType.Verbose at level 6, the same as Verbose.
        /// Their own index and CategoryId still set them apart.
        /// </summary>
        public static readonly TraceCategory Performance = new TraceCategory(PerformanceIndex, PerformanceName, TraceCategoryIds.Performance, TraceEventType.Verbose, 6);
        public static readonly TraceCategory EntryExit = new TraceCategory(EntryExitIndex, EntryExitName, TraceCategoryIds.EntryExit, TraceEventType.Verbose, 6);
    }
}
