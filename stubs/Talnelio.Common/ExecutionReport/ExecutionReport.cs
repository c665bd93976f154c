// Stand-in for the host's framework (Talnelio.Common.ExecutionReport): the report of a run, which keeps its entries.
using System;
using System.Collections.Generic;

namespace Talnelio.Common.ExecutionReport
{
    public enum ExecutionReportEntryType
    {
        Information, Warning, WARNING, ErrorAndWarning, Error, Failure, Exception, ImportedPartially
    }

    public class ExecutionReportEntry
    {
        public ExecutionReportEntry(ExecutionReportEntryType type, string message)
        {
            Type = type;
            Message = message;
            Time = DateTime.Now;
        }

        public ExecutionReportEntryType Type { get; }
        public string Message { get; }
        public DateTime Time { get; }
        public override string ToString() { return Type + ": " + Message; }
    }

    public interface IExecutionReport
    {
        void AddEntry(string message);
        void AddEntry(ExecutionReportEntryType type, string message);
        void AddEntry(ExecutionReportEntryType type, string format, params object[] args);
        IList<ExecutionReportEntry> Entries { get; }
    }

    public class EcmExecutionReport : IExecutionReport
    {
        private readonly List<ExecutionReportEntry> _entries = new List<ExecutionReportEntry>();

        public IList<ExecutionReportEntry> Entries { get { lock (_entries) return _entries.ToArray(); } }

        public void AddEntry(string message) { AddEntry(ExecutionReportEntryType.Information, message); }

        public void AddEntry(ExecutionReportEntryType type, string message)
        {
            lock (_entries) _entries.Add(new ExecutionReportEntry(type, message));
        }

        public void AddEntry(ExecutionReportEntryType type, string format, params object[] args)
        {
            AddEntry(type, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
