// Stand-in for the host's framework (Talnelio.Common.EcmExporter, the maker's ECM exporter program, not
// available): the contracts an exporter plug-in implements, the pause/resume base, filtering and time zones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Talnelio.Common.EcmExporterWizard;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmExporter
{
    public delegate void PauseAndResumeDelegate();

    /// <summary>Base of a plug-in that can be paused: its loops wait in <see cref="WaitOne"/> while paused.</summary>
    public class PauseAndResume
    {
        private ManualResetEvent _mre = new ManualResetEvent(true);

        public void WaitOne() { _mre.WaitOne(); }
        public void PauseAll() { _mre.Reset(); }
        public void ResumeAll() { _mre.Set(); }
        /// <summary>The wizard hands in the event its threads share.</summary>
        public void SetMRE(ManualResetEvent mre) { _mre = mre; }
    }

    /// <summary>What the export wizard calls on a plug-in.</summary>
    public interface IEcmXmlStoreExporter
    {
        string Name { get; }
        bool SupportsCustomOptions { get; }
        CustomOptionsWizardPanel[] GetCustomOptionsPanels(object options);
        object CustomOptions { get; set; }
        string CustomOptionsData { get; set; }
        bool Connect(string connection, string username, string password, bool runAsCommandLine);
        bool Init();
        Folder[] GetRootFolders();
        Folder[] GetSubFolders(Folder parent);
        Item[] GetFolderItems(Folder parent, PropertyValuePair[] filters, bool useORcondtion, int numberOfItems);
        bool DownloadItem(Folder parent, Item item, string destinationPath, string filename, out string errorMessage);
        bool DownloadAttachments(Item item, string destinationBasePath, string destinationFolder, bool useRealNames);
        AccessControlList GetFolderACL(Folder folder);
        AccessControlList GetItemACL(Item item);
        IExecutionReport ExecutionReport { get; }
        IExecutionReport Stop();
        void Pause();
        void Resume();
        void Close();
        void SetMRE(ManualResetEvent mre);
        int GetImageListIconIndex(int itemType);
    }

    /// <summary>A plug-in that exports templates (InfoPath form templates) besides items.</summary>
    public interface ITemplatesProvider
    {
        IEnumerable<Template> GetTemplates();
        bool DownloadItem(Template template, string destinationPath, string filename);
    }

    public interface ICustomOptions
    {
        string GetPasswordFreeCustomOptions();
        object GetPasswordEncryptedCustomOptions();
        object GetPasswordDecryptedCustomOptions();
    }

    /// <summary>Reads a plug-in's options from a command-line job's XML.</summary>
    public interface ICustomOptionsParser
    {
        object GetCustomOptions(XmlNode node);
    }

    public static class FilterHelpers
    {
        /// <summary>True when the value (or one of its list entries) equals one of the filter's values.</summary>
        public static bool FilterItemValuePair(object value, PropertyValuePair filter, IEcmXmlStoreExporter exporter)
        {
            return Values(value).Any(v => Values(filter.Value).Any(f => string.Equals(v, f, StringComparison.OrdinalIgnoreCase)));
        }

        private static IEnumerable<string> Values(object value)
        {
            if (value == null) return new string[0];
            if (value is IEnumerable && !(value is string)) return ((IEnumerable)value).Cast<object>().SelectMany(Values);
            return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
        }
    }

    /// <summary>A time zone by its IANA id and its Windows (standard) name.</summary>
    public class MapZone
    {
        public MapZone(string ianaTimeZone, string windowsTimeZone, string displayName)
        {
            IANATimeZone = ianaTimeZone;
            WindowsTimeZone = windowsTimeZone;
            DisplayName = displayName;
        }

        public string IANATimeZone { get; }
        public string WindowsTimeZone { get; }
        public string DisplayName { get; }
        public override string ToString() { return DisplayName; }
    }

    /// <summary>Converts the source's times from the selected server time zone to UTC.</summary>
    public static class TimeZoneConverter
    {
        private static TimeZoneInfo _selected;

        /// <summary>Every zone, the local one included (Mono's list leaves out zones such as Etc/UTC).</summary>
        public static List<MapZone> ZoneStandardMaps =>
            TimeZoneInfo.GetSystemTimeZones().Union(new[] { TimeZoneInfo.Local }).Select(z => new MapZone(z.Id, z.StandardName, z.DisplayName)).ToList();

        /// <summary>The IANA id of the zone the source's times are in; null or unknown means the local zone.</summary>
        public static string SelectedStandardTimeZone
        {
            set
            {
                try { _selected = string.IsNullOrEmpty(value) ? null : TimeZoneInfo.FindSystemTimeZoneById(value); }
                catch (TimeZoneNotFoundException) { _selected = null; }
            }
        }

        public static DateTime ConvertToUtc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Utc) return time;
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), _selected ?? TimeZoneInfo.Local);
        }
    }
}
