// Stand-in for the host's framework (Talnelio.Common): small helpers the plug-in calls.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Talnelio.Common
{
    public static class Utils
    {
        public static string GetExeFilePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string SerializeToXml(object value)
        {
            var serializer = new XmlSerializer(value.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static object DeserializeFromXml(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }

    public static class XmlUtils
    {
        /// <summary>The characters XML 1.0 does not allow.</summary>
        public static readonly char[] InvalidXmlChar =
            Enumerable.Range(0, 32).Where(c => c != 9 && c != 10 && c != 13).Select(c => (char)c).Concat(new[] { '\uFFFE', '\uFFFF' }).ToArray();

        public static string GetValidXmlString(string value, string replacement)
        {
            if (value == null) return null;
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)) builder.Append(c);
                else builder.Append(replacement);
            }
            return builder.ToString();
        }
    }

    public static class FileUtil
    {
        public static string GetValidFileSystemName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }))
                name = name.Replace(c, '_');
            return name;
        }
    }

    public static class NetworkValidation
    {
        public static bool IsValidUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }

    public static class EmbeddedResourcesManager
    {
        /// <summary>The bitmap embedded in <paramref name="type"/>'s assembly whose name ends with the given name.</summary>
        public static Image GetBitmap(Type type, string resourceName)
        {
            Assembly assembly = type.Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                Path.GetFileNameWithoutExtension(n).EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using (Stream stream = assembly.GetManifestResourceStream(name))
                return new Bitmap(Image.FromStream(stream));
        }
    }

    /// <summary>Auto pause and resume settings of the wizard.</summary>
    public static class Options
    {
        public static string OptionExporterOptionPause { get; set; }
        public static string OptionExporterOptionResume { get; set; }
        public static bool OptionExportOptionUseAutoPauseAndResume { get; set; }
    }
}
