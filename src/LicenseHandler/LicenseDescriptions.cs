using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;
using Agilent.SA.Utils;

namespace Agilent.SA.LicenseHandler
{
    public class LicenseDescriptions
    {
        #region All programs License Metadata Text to description
        /// <summary>
        /// These folders are resolved once per process and may be null or empty when the product is
        /// absent, which the loader checks for.
        /// </summary>
        static readonly private string LicenseMetadataFile_DefaultCdfDirectory = 
            UserUtil.FindFolderInProgramFiles("Agilent\\CDF\\Bin");
        static readonly private string LicenseMetadataFile_DefaultAcclDirectory =
            UserUtil.FindFolderInProgramFiles("Agilent\\ACCL\\Licensing\\bin");
        #endregion

        #region License Metadata File for modular
        private const string LicenseMetadataFile_Extension = "xml";
        private const string LicenseMetadataFile_BaseName = "LicenseMetadata";
        private const string LicenseMetadataFile_SearchPattern = "LicenseMetadata*.xml";
        #endregion

        private Dictionary<string, string> m_licenseDictionary = new Dictionary<string, string>();  // dictionary of license string to description

        private TraceSwitch m_debug;
        private Action<Exception, string, EventLogEntryType> m_onException; // lambda to post an exception


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="debugSwitch"></param>
        /// <param name="onException"></param>
        public LicenseDescriptions(TraceSwitch debugSwitch, Action<Exception, string, EventLogEntryType> onException)
        {
            m_debug = debugSwitch;
            m_onException = onException;

            try
            {
                // Any failure while loading is reported once through the callback, and the
                // instance then works with whatever entries were loaded before the failure.
                LoadLicenseMetaData();
            }
            catch (Exception exception)
            {
                FireException(exception, "LicenseMetadata Initialization", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Fires an exception, preparing the appropriate call to the supplied delegate if applicable.
        /// </summary>
        /// <param name="e">exception</param>
        /// <param name="message">string</param>
        /// <param name="severity">EventLogEntryType</param>
        private void FireException(Exception e, string message, EventLogEntryType severity)
        {
            // With no callback, exceptions are silently dropped.
            if (m_onException != null)
            {
                m_onException(e, message, severity);
            }
        }

        /// <summary>
        /// Initializes the license metadata from the specified metadata file(s)
        /// </summary>
        private void LoadLicenseMetaData()
        {
            List<string> metaDataFilePaths = new List<string>();

            // check for ALM
            string almpath = UserUtil.FindFileInProgramFiles("\\Agilent\\Agilent License Manager\\Agilent License Manager.exe");
            // This is null or empty when the license manager is not installed, and that location
            // is then skipped.
            if (!string.IsNullOrEmpty(almpath))
            {
                // remove exe
                almpath = System.IO.Path.GetDirectoryName(almpath);

                if (Directory.Exists(almpath))
                {
                    try
                    {
                        // find the metadata files in the license manager directory
                        string[] files = Directory.GetFiles(almpath, LicenseMetadataFile_SearchPattern);
                        foreach (var file in files)
                        {
                            // GetFiles already returns paths that include the directory.
                            // Path.Combine returns a rooted second argument unchanged, so the path
                            // is not doubled.
                            metaDataFilePaths.Add(Path.Combine(almpath, file));
                        }
                    }
                    catch (Exception exception)
                    {
                        // maintain the location the error originated
                        FireException(exception, "LicenseMetadata Initialization, locating ALM LicenseMetadata.xml files", EventLogEntryType.Warning);
                    }
                }
            }

            // check for ACCL in default location
            if (!string.IsNullOrEmpty(LicenseMetadataFile_DefaultAcclDirectory) && Directory.Exists(LicenseMetadataFile_DefaultAcclDirectory))
            {
                try
                {
                    // find the metadata files in the ACCL directory
                    string[] files = Directory.GetFiles(LicenseMetadataFile_DefaultAcclDirectory, LicenseMetadataFile_SearchPattern);
                    foreach (var file in files)
                    {
                        metaDataFilePaths.Add(Path.Combine(LicenseMetadataFile_DefaultAcclDirectory, file));
                    }
                }
                catch (Exception exception)
                {
                    // maintain the location the error originated
                    FireException(exception, "LicenseMetadata Initialization, locating ACCL LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }
            // check for CDF in default location
            if (!string.IsNullOrEmpty(LicenseMetadataFile_DefaultCdfDirectory) && Directory.Exists(LicenseMetadataFile_DefaultCdfDirectory))
            {
                try
                {
                    // find the metadata files in the CDF directory
                    string[] files = Directory.GetFiles(LicenseMetadataFile_DefaultCdfDirectory, LicenseMetadataFile_SearchPattern);
                    foreach (var file in files)
                    {
                        metaDataFilePaths.Add(Path.Combine(LicenseMetadataFile_DefaultCdfDirectory, file));
                    }
                }
                catch (Exception exception)
                {
                    // maintain the location the error originated
                    FireException(exception, "LicenseMetadata Initialization, locating CDF LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }


            // 
            // each of the metadata files IS an xml file
            // use xml ops to read the files and extract appropriate information
            // 


            foreach (string metaDataFilePath in metaDataFilePaths)
            {
                // If any file is found, the switch is dereferenced here. A null switch throws, and
                // the constructor reports that as an initialization error.
                if (m_debug.TraceInfo)
                {
                    Trace.WriteLine("Loading license metadata from file: " + metaDataFilePath, m_debug.DisplayName);
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and other external resources that the file references are
                // not fetched.
                doc.XmlResolver = null;
                doc.Load(metaDataFilePath);

                // Add the namespace.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                // The namespace URI must match the files exactly or no nodes are selected.
                // GetElementsByTagName below matches the literal qualified name, so it also relies
                // on the files using the "my" prefix.
                nsmgr.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04");

                // Select all the hardware license nodes.
                XmlNodeList nodes = doc.SelectNodes("//my:HWLicenseInfo", nsmgr);
                foreach (XmlElement licenseItemNode in nodes)
                {
                    // get Hardware ID/license name - no 'loop', make temp variable, use it sequentially 
                    XmlNodeList hwIdElementList = licenseItemNode.GetElementsByTagName("my:HW_ID-FeatureName");
                    // A missing feature element or an empty one throws here. The exception ends
                    // loading for this and all later files, but entries already added are kept.
                    string hwIdAttributeString = hwIdElementList[0].FirstChild.Value.ToUpper();     // license feature: "MY5230-501"
                    // The first file to define a key wins; later duplicates are skipped. Files are
                    // read in ALM, ACCL, then CDF order, with hardware entries before software
                    // ones in each file, so that order sets precedence.
                    if (!m_licenseDictionary.ContainsKey(hwIdAttributeString))
                    {
                        // get Description
                        hwIdElementList = licenseItemNode.GetElementsByTagName("my:HW_Description");
                        string hwDescriptionElement = hwIdElementList[0].FirstChild.Value;        // description "PSA Microwave Software (302 MHz to 3 GHz)"
                        // add to the dictionary
                        m_licenseDictionary.Add(hwIdAttributeString, hwDescriptionElement);
                    }
                }

                // Select all the software license nodes.
                nodes = doc.SelectNodes("//my:SWLicenseInfo", nsmgr);
                foreach (XmlElement licenseItemNode in nodes)
                {
                    // get Software ID/license name - no 'loop', make temp variable, use it sequentially 
                    XmlNodeList hwIdElementList = licenseItemNode.GetElementsByTagName("my:SW_ID-FeatureName");
                    string hwIdAttributeString = hwIdElementList[0].FirstChild.Value.ToUpper();  // license feature: "MY5230-501"
                    if (!m_licenseDictionary.ContainsKey(hwIdAttributeString))
                    {
                        // get Description
                        hwIdElementList = licenseItemNode.GetElementsByTagName("my:SW_Description");
                        string hwDescriptionElement = hwIdElementList[0].FirstChild.Value;                 // description "PSA Microwave Software (302 MHz to 3 GHz)"
                        // add to the dictionary
                        m_licenseDictionary.Add(hwIdAttributeString, hwDescriptionElement);
                    }
                }
            }
        }

        /// <summary>
        /// Return the associated description for the supplied feature
        /// </summary>
        /// <param name="feature">license feature key</param>
        public string GetDescription(string feature)
        {
            string description = null;

            // keys are upper case
            feature = feature.ToUpper();

            if (m_licenseDictionary.ContainsKey(feature))
            {
                description = m_licenseDictionary[feature];
            }
            // This is null when the feature has no known description.
            return description;
        }

        /// <summary>
        /// Debug only: Produce a string representation of the instance
        /// </summary>
        /// <returns>the string representation</returns>
        public override string ToString()
        {
            // Example output: "LicenseDescriptions count=12".
            return string.Format("{0} count={1}", GetType().Name, m_licenseDictionary.Count);
        }
    }
}
