/*
 * Wraps the label SDK's print engine: the constructor points it at the SDK files and initializes
 * it, and Dispose shuts it down. GetDocuments gathers label documents through TraverseFolders and
 * builds one Label element per document. Unless only names are asked for, it also opens each label
 * to read size, printer, description and revisions, then saves the XML. SDK errors are rethrown as
 * plain exceptions carrying the SDK's detailed message.
 */
using NiceLabel.SDK;
using DownloadList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NiceLabelSDK
{
    public class SdkHelper : IDisposable
    {
        /// <summary>
        /// With a null or empty root the engine is neither pointed at files nor initialized here.
        /// </summary>
        public SdkHelper(string root = null)
        {
            if (!String.IsNullOrEmpty(root))
            {
                PrintEngineFactory.SDKFilesPath = root + @"\bin.net\";
                PrintEngineFactory.PrintEngine.Initialize();
            }
        }

        public void Dispose()
        {
            PrintEngineFactory.PrintEngine.Shutdown();
        }

        public string GetDocumentStorageUrl()
        {
            return PrintEngineFactory.PrintEngine.ControlCenterProperties.ControlCenterUrl;
        }

        /// <summary>
        /// An SDK error on one document is only printed, and that document is left out of the
        /// output. Errors from listing folders or from saving end the call. With nameOnly, each
        /// Label holds just its Name.
        /// </summary>
        public void GetDocuments(string storagePath, string resultPath, bool skipsubfolders=false, bool nameOnly=false, string forcePort=null)
        {
            try
            {
                IDocumentStorage documentStorage = PrintEngineFactory.PrintEngine.GetDocumentStorage();
                bool supportsRevising = documentStorage.SupportsRevisioning();

                List<IDocument> docs = new List<IDocument>();
                TraverseFolders(storagePath, documentStorage, ref docs, skipsubfolders);

                var xRoot = new XElement("Labels");
                foreach (IDocument document in docs)
                {
                    try
                    {
                        // The port text is parsed per document, so a non-numeric value throws a
                        // plain Exception. That exception escapes the SDKException catch and ends
                        // the call before anything is saved.
                        Uri uri = new Uri(document.FilePath);

                        if (!String.IsNullOrEmpty(forcePort))
                        {
                            if(Int32.TryParse(forcePort, out int port))
                            {
                                uri = uri.SetPort(port);
                            }
                            else
                            {
                                throw new Exception($"Force port parameter '{forcePort}' nust be a number.");
                            }
                        }
                        XElement label = new XElement("Label");
                        // The decoded path and query of the URI, without host or port, e.g.
                        // /Labels/My%20Label.nlbl becomes /Labels/My Label.nlbl.
                        label.Add(new XElement("Name", Uri.UnescapeDataString(uri.PathAndQuery)));

                        if(!nameOnly)
                        {
                            // Stays empty without revisioning support; otherwise it holds the
                            // revision values joined by commas, such as 1,2,3.
                            string revisions = "";
                            if (supportsRevising)
                            {
                                revisions += String.Join(",", document.Revisions.Select(x => x.Revision));
                            }

                            // Opened from the absolute URI, so any forced port is used here too.
                            ILabel lbl = PrintEngineFactory.PrintEngine.OpenLabel(uri.AbsoluteUri);
                            label.Add(new XElement("Width", lbl.LabelSettings.Width));
                            label.Add(new XElement("Height", lbl.LabelSettings.Height));
                            label.Add(new XElement("PrinterName", lbl.LabelSettings.OriginalPrinterName));
                            label.Add(new XElement("Description", lbl.Description));
                            label.Add(new XElement("Revisions", revisions));
                        }
                        xRoot.Add(label);
                    }
                    catch(SDKException e)
                    {
                        Console.WriteLine(e.DetailedMessage);
                    }
                }
                try
                {
                    xRoot.Save(resultPath);
                }
                catch(Exception e)
                {
                    throw new Exception($"Failed to save XML into file '{ resultPath}'.\n" + e.Message);
                }
            }
            catch(SDKException e)
            {
                throw new Exception(e.DetailedMessage);
            }
        }

        /// <summary>
        /// Depth-first walk that appends, in listing order, every entry whose path ends in .nlbl in
        /// any letter case. With skipsubfolders, folders fall through to the extension check
        /// instead of being entered. Recursive calls pass no flag, and false matches the only case
        /// in which they run.
        /// </summary>
        void TraverseFolders(string path, IDocumentStorage documentStorage, ref List<IDocument> resultDocuments, bool skipsubfolders = false)
        {
            IList<IDocument> docs;

            try
            {
                // A failed listing other than an SDKException is reported as a missing folder. A
                // message starting with "Object reference" is left out of the text; any other
                // message is appended.
                docs = documentStorage.GetDocuments(path, true);
            }
            catch(SDKException e)
            {
                throw new Exception(e.DetailedMessage);
            }
            catch(Exception e)
            {
                string msg = $"Folder '{path}' was not found in document storage.";
                if (!e.Message.StartsWith("Object reference"))
                {
                    msg += "\n" + e.Message;
                }
                throw new Exception(msg);
            }


            foreach(IDocument doc in docs)
            {
                if (doc.IsFolder && !skipsubfolders)
                {
                    TraverseFolders(doc.FilePath, documentStorage, ref resultDocuments);
                }

                else if (doc.FilePath.ToLower().EndsWith(".nlbl"))
                {
                    resultDocuments.Add(doc);
                }
            }
        }

    }

    /// <summary>
    /// Holds one opened label. DisposeLabel disposes it and swallows any error, but does not clear
    /// the field.
    /// </summary>
    public class SdkHelperProp : SdkHelper
    {
        ILabel Label;
        public void LoadLabel(string labelName)
        {
            Label = PrintEngineFactory.PrintEngine.OpenLabel(labelName);
        }

        public void DisposeLabel()
        {
            if (Label != null)
            {
                try
                {
                    ((IDisposable)Label).Dispose();
                }
                catch { };
            }
        }
    }

}
