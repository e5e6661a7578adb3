// Stand-in for NiceLabel's SDK (SDK.NET.Interface.dll) and its Control Center, not the product:
// only the members that DownloadList calls. The document storage is a folder on this machine
// (NICELABEL_DOCUMENT_STORAGE) served under the Control Center URL (NICELABEL_CONTROL_CENTER_URL);
// a label is a plain XML file, and earlier revisions of a document are kept beside it as <name>.<n>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NiceLabel.SDK
{
    public class SDKException : Exception
    {
        public SDKException(string message) : base(message)
        {
        }

        public string DetailedMessage => Message;
    }

    public static class PrintEngineFactory
    {
        public static string SDKFilesPath { get; set; }

        public static PrintEngine PrintEngine { get; } = new PrintEngine();
    }

    public class ControlCenterProperties
    {
        public string ControlCenterUrl => Environment.GetEnvironmentVariable("NICELABEL_CONTROL_CENTER_URL");
    }

    public class PrintEngine
    {
        bool initialized;

        public void Initialize()
        {
            initialized = true;
        }

        public void Shutdown()
        {
            initialized = false;
        }

        public ControlCenterProperties ControlCenterProperties
        {
            get
            {
                CheckInitialized();
                return new ControlCenterProperties();
            }
        }

        public IDocumentStorage GetDocumentStorage()
        {
            string url = ControlCenterProperties.ControlCenterUrl;
            string root = Environment.GetEnvironmentVariable("NICELABEL_DOCUMENT_STORAGE");
            if (String.IsNullOrEmpty(url) || String.IsNullOrEmpty(root))
            {
                throw new SDKException("Document storage is not configured: set NICELABEL_CONTROL_CENTER_URL and NICELABEL_DOCUMENT_STORAGE.");
            }
            return new DocumentStorage(new Uri(url), Path.GetFullPath(root));
        }

        public ILabel OpenLabel(string name)
        {
            CheckInitialized();
            try
            {
                string file = name.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? ((DocumentStorage)GetDocumentStorage()).LocalPath(name)
                    : name;
                XElement label = XDocument.Load(file).Root;
                XElement settings = label.Element("LabelSettings");
                return new Label
                {
                    Description = (string)label.Attribute("Description"),
                    LabelSettings = new LabelSettings
                    {
                        Width = (string)settings.Attribute("Width"),
                        Height = (string)settings.Attribute("Height"),
                        OriginalPrinterName = (string)settings.Attribute("OriginalPrinterName")
                    }
                };
            }
            catch (Exception e)
            {
                throw new SDKException($"Label '{name}' could not be opened: {e.Message}");
            }
        }

        void CheckInitialized()
        {
            if (!initialized)
            {
                throw new SDKException("The print engine is not initialized.");
            }
        }
    }

    public interface IDocumentStorage
    {
        bool SupportsRevisioning();

        IList<IDocument> GetDocuments(string path, bool includeFolders);
    }

    public interface IDocument
    {
        string FilePath { get; }

        bool IsFolder { get; }

        IList<DocumentRevision> Revisions { get; }
    }

    public interface ILabel
    {
        LabelSettings LabelSettings { get; }

        string Description { get; }
    }

    public class LabelSettings
    {
        public string Width { get; set; }

        public string Height { get; set; }

        public string OriginalPrinterName { get; set; }
    }

    public class DocumentRevision
    {
        public int Revision { get; set; }
    }

    class Label : ILabel, IDisposable
    {
        public LabelSettings LabelSettings { get; set; }

        public string Description { get; set; }

        public void Dispose()
        {
        }
    }

    class Document : IDocument
    {
        public string FilePath { get; set; }

        public bool IsFolder { get; set; }

        public IList<DocumentRevision> Revisions { get; set; }
    }

    class DocumentStorage : IDocumentStorage
    {
        readonly Uri url;
        readonly string root;

        public DocumentStorage(Uri url, string root)
        {
            this.url = url;
            this.root = root;
        }

        public bool SupportsRevisioning()
        {
            return true;
        }

        public IList<IDocument> GetDocuments(string path, bool includeFolders)
        {
            string folder = LocalPath(path);
            var docs = new List<IDocument>();
            if (includeFolders)
            {
                docs.AddRange(Directory.GetDirectories(folder).Select(d => new Document { FilePath = Url(d), IsFolder = true }));
            }
            foreach (string file in Directory.GetFiles(folder).Where(f => !IsRevision(f)))
            {
                var numbers = Directory.GetFiles(folder, Path.GetFileName(file) + ".*").Where(IsRevision)
                    .Select(f => Int32.Parse(Path.GetExtension(f).Substring(1))).OrderBy(n => n).ToList();
                numbers.Add(numbers.Count == 0 ? 1 : numbers.Last() + 1);
                docs.Add(new Document { FilePath = Url(file), Revisions = numbers.Select(n => new DocumentRevision { Revision = n }).ToList() });
            }
            return docs;
        }

        // A path relative to the storage root, or a URL of the Control Center, as a local path.
        public string LocalPath(string path)
        {
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(path);
                if (Uri.Compare(uri, url, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new SDKException($"Control Center at '{uri.GetLeftPart(UriPartial.Authority)}' could not be reached.");
                }
                path = Uri.UnescapeDataString(uri.AbsolutePath.Substring(url.AbsolutePath.Length));
            }
            return Path.Combine(root, path.TrimStart('/'));
        }

        string Url(string file)
        {
            string relative = file.Substring(root.Length).Replace('\\', '/').TrimStart('/');
            return url.AbsoluteUri.TrimEnd('/') + "/" + String.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
        }

        bool IsRevision(string file)
        {
            string extension = Path.GetExtension(file).TrimStart('.');
            return extension.Length > 0 && extension.All(Char.IsDigit) && File.Exists(Path.ChangeExtension(file, null));
        }
    }
}
