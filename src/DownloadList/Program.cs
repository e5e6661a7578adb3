/*
 * Command-line entry point that finds the installed label SDK through the registry, reads the
 * switches, and has SdkHelper write an XML list of the labels in a document-storage folder.
 * PathSDK is shared by Main, which hands it to SdkHelper, and by the assembly resolve handler,
 * which loads the SDK interface DLL from the same install folder. Main registers that handler
 * first, then parses arguments, then runs the SDK inside a using block.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace DownloadList
{
    class Program
    {
        static string DocumentFolder { get; set; }
        static string ResultFile { get; set; }

        /// <summary>
        /// Kept as raw text here and turned into a number only in SdkHelper.GetDocuments.
        /// </summary>
        static string ForcePort { get; set; }

        static bool SkipSubfolders { get; set; }

        /// <summary>
        /// Cache for PathSDK; when neither registry entry is found it stays empty, so the lookup
        /// repeats on every access.
        /// </summary>
        static string _pathSDK;

        /// <summary>
        /// Reads the install folder from the 32-bit uninstall registry view. The second entry is
        /// tried only when the first key or value is missing, and each missing key or value becomes
        /// null through the ?. chain.
        /// </summary>
        static string PathSDK
        {
            get
            {
                if(String.IsNullOrEmpty(_pathSDK))
                {
                    _pathSDK = Registry.LocalMachine
                        .OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NiceLabel 10")
                        ?.GetValue("InstallLocation")
                        ?.ToString();
                }
                if (String.IsNullOrEmpty(_pathSDK))
                {
                    _pathSDK = Registry.LocalMachine
                        .OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NiceLabel 2019")
                        ?.GetValue("InstallLocation")
                        ?.ToString();
                }
                return _pathSDK;
            }
        }

        static bool Simple { get; set; }

        static void Main(string[] args)
        {
            // Registered before any SDK work so that an SDK assembly the runtime cannot find is
            // loaded from the install folder instead.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Gets "OK" on success or the exception message on failure; with invalid arguments
            // Main returns before either write.
            string statusFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                             "Status.txt");
            try
            {
                if (!ParseParams(args))
                {
                    return;
                }

                Console.WriteLine("NiceLabel path: " + PathSDK);

                // Disposing the helper shuts the engine down even when GetDocuments throws.
                using (NiceLabelSDK.SdkHelper sdk = new NiceLabelSDK.SdkHelper(PathSDK))
                {
                    Console.WriteLine("Document Storage Url: " + sdk.GetDocumentStorageUrl());

                    if (SkipSubfolders)
                    {
                        Console.WriteLine("Skipping subfolders");
                    }

                    sdk.GetDocuments(DocumentFolder, ResultFile, SkipSubfolders, Simple, ForcePort);
                }

                File.WriteAllText(statusFile, "OK");

                Console.WriteLine("Done");
            }
            catch(Exception e)
            {
                File.WriteAllText(statusFile, e.Message);
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the SDK interface DLL whatever assembly name was requested; returning null
        /// leaves the request unresolved.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string path = PathSDK + @"\bin.net\SDK.NET.Interface.dll";
            try
            {
                return Assembly.LoadFile(path);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to load assembly:\n" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Switches match case-insensitively by prefix, but the value keeps its case, so
        /// -Folder:Labels sets Labels. Unknown arguments are ignored, and a repeated switch
        /// overwrites the earlier one.
        /// </summary>
        static bool ParseParams(string[] args)
        {
            foreach(string arg in args)
            {
                if (arg.ToLower().StartsWith("-folder:"))
                {
                    DocumentFolder = arg.Substring("-folder:".Length);
                }
                else if (arg.ToLower().StartsWith("-result:"))
                {
                    ResultFile = arg.Substring("-result:".Length);
                }
                else if (arg.ToLower().StartsWith("-skipsubfolders"))
                {
                    SkipSubfolders = true;
                }
                else if (arg.ToLower().StartsWith("-simple"))
                {
                    Simple = true;
                }
                else if (arg.ToLower().StartsWith("-forceport:"))
                {
                    ForcePort = arg.Substring("-forceport:".Length);
                }
            }

            if (String.IsNullOrEmpty(DocumentFolder) || String.IsNullOrEmpty(ResultFile))
            {
                Console.WriteLine("Invalid arguments.\n" +
                                    "Command line usage: \n" +
                                    "DownloadList.exe -folder:{CC folder} -result:{file name} [-skipsubfolders] [-simple] [-forceport:{port number}]\n" +
                                    "Example:\n" +
                                    @"DownloadList.exe -folder:""Labels"" -result:""c:\temp\result.xml"" -skipsubfolders -simple -forceport:8080");
                return false;
            }
            return true;
        }


    }

    public static class UriExtensions
    {
        public static Uri SetPort(this Uri uri, int newPort)
        {
            var builder = new UriBuilder(uri) { Port = newPort };
            return builder.Uri;
        }
    }
}
