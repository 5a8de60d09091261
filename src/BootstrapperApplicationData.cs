using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;

namespace Intel.My.Bootstrapper.UX
{
    #region WixPackageProperty
    /// <summary>
    /// This class is a container for information about a single Wix package run as part of the bootstrapper.
    /// </summary>
    class WixPackageProperty
    {
        /// <summary>
        /// Unknown attributes are ignored. An attribute that is absent leaves its property at the
        /// type default: null for Package, 0 for the sizes and false for Compressed.
        /// </summary>
        public WixPackageProperty(XmlNode PropertyNode)
        {
            foreach (XmlAttribute attr in PropertyNode.Attributes)
            {
                switch (attr.Name)
                {
                    case "Package":
                        this.Package = attr.Value;
                        break;

                    case "DownloadSize":
                        try
                        {
                            // A value that is not a valid Int64, or is out of range, is stored as
                            // 0 rather than failing the whole manifest load.
                            this.DownloadSize = Convert.ToInt64(attr.Value);
                        }
                        catch
                        {
                            this.DownloadSize = 0;
                        }
                        break;

                    case "PackageSize":
                        try
                        {
                            this.PackageSize = Convert.ToInt64(attr.Value);
                        }
                        catch
                        {
                            this.PackageSize = 0;
                        }
                        break;

                    case "InstalledSize":
                        try
                        {
                            this.InstalledSize = Convert.ToInt64(attr.Value);
                        }
                        catch
                        {
                            this.InstalledSize = 0;
                        }
                        break;

                    case "Compressed":
                        // Only a case-insensitive "no" means uncompressed. Any other value,
                        // including an empty one, counts as compressed.
                        if (attr.Value.ToLower().Equals("no"))
                            this.Compressed = false;
                        else
                            this.Compressed = true;
                        break;
                }
            }
        }

        #region Properties

        /// <summary>
        /// Corresponds to the WixPackageProperties Package attribute
        /// </summary>
        public string Package { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageProperties DownloadSize attribute
        /// </summary>
        public long DownloadSize { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageProperties PackageSize attribute
        /// </summary>
        public long PackageSize { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageProperties InstalledSize attribute
        /// </summary>
        public long InstalledSize { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageProperties Compressed attribute
        /// </summary>
        public bool Compressed { get; set; }
        #endregion

    } //WixPackageProperty
    #endregion

    #region WixPackageFeatureInfo

    /// <summary>
    /// This class is a container for information about features in a WIX package.
    /// </summary>
    class WixPackageFeatureInfo
    {
        /// <summary>
        /// Child features are keyed by their Feature id. A duplicate id under the same parent makes
        /// Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, WixPackageFeatureInfo> _children;
        #region Constructors
        /// <summary>
        /// Parent is left null when the node has no Parent attribute. LoadXml reads Parent.Length,
        /// so every feature node must carry one, even if it is empty.
        /// </summary>
        public WixPackageFeatureInfo(XmlNode FeatureNode)
        {
            // Create the new children container
            _children = new Dictionary<string, WixPackageFeatureInfo>();
            foreach (XmlAttribute attr in FeatureNode.Attributes)
            {
                switch (attr.Name)
                {
                    case "Package":
                        this.Package = attr.Value;
                        break;

                    case "Feature":
                        this.Feature = attr.Value;
                        break;

                    case "Parent":
                        this.Parent = attr.Value;
                        break;

                    case "Size":
                        try
                        {
                            // A malformed or overflowing size becomes 0, so that feature adds
                            // nothing to the disk space estimate.
                            this.Size = Convert.ToInt64(attr.Value);
                        }
                        catch
                        {
                            this.Size = 0;
                        }
                        break;
                }
            }
        }
        #endregion //Constructors

        #region Properties

        public Dictionary<string, WixPackageFeatureInfo> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// Corresponds to the WixPackageFeatureInfo Package attribute
        /// </summary>
        public string Package { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageFeatureInfo Feature attribute
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageFeatureInfo Parent attribute
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Corresponds to the WixPackageFeatureInfo Size attribute
        /// </summary>
        public long Size { get; set; }
        #endregion

    } //WixPackageFeatureInfo
    #endregion

    #region WixPayloadProperty
    /// <summary>
    /// This class is a container for information about a single Wix Payload.
    /// </summary>
    class WixPayloadProperty
    {
        /// <summary>
        /// Any attribute not listed below is skipped. LayoutOnly is false unless the attribute is
        /// present and is not "no".
        /// </summary>
        public WixPayloadProperty(XmlNode PayloadNode)
        {
            foreach (XmlAttribute attr in PayloadNode.Attributes)
            {
                switch (attr.Name)
                {
                    case "Payload":
                        this.Payload = attr.Value;
                        break;

                    case "Package":
                        this.Package = attr.Value;
                        break;

                    case "Name":
                        this.Name = attr.Value;
                        break;

                    case "Size":
                        try
                        {
                            this.Size = Convert.ToInt64(attr.Value);
                        }
                        catch
                        {
                            this.Size = 0;
                        }
                        break;

                    case "LayoutOnly":
                        // Any value other than a case-insensitive "no" marks the payload as layout
                        // only.
                        if (attr.Value.ToLower().Equals("no"))
                            this.LayoutOnly = false;
                        else
                            this.LayoutOnly = true;
                        break;
                }
            }
        }

        #region Properties

        /// <summary>
        /// Corresponds to the WixPayloadProperties Payload attribute
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// Corresponds to the WixPayloadProperties Package attribute
        /// </summary>
        public string Package { get; set; }

        /// <summary>
        /// Corresponds to the WixPayloadProperties Name attribute
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Corresponds to the WixPayloadProperties Size attribute
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Corresponds to the WixPayloadProperties LayoutOnly attribute
        /// </summary>
        public bool LayoutOnly { get; set; }
        #endregion

    } //WixPayloadProperty
    #endregion

    /// <summary>
    /// This class is a container for information extracted from our bootstrapper manifest.
    /// </summary>
    class BootstrapperApplicationData
    {
        #region Members

        private List<WixPackageProperty> _packages;
        private List<WixPayloadProperty> _payloads;
        /// <summary>
        /// Top-level features are keyed by Feature id. Each one holds its descendants in its own
        /// Children dictionary.
        /// </summary>
        private Dictionary<string, WixPackageFeatureInfo> _featureTree;
        private List<string> _featureExclusions;
        private List<string> _packageExclusions;

        private long _requiredDriveSpace;
        /// <summary>
        /// This flag is set by the constructor and by every exclusion change, so the cached value
        /// is computed lazily on the next read.
        /// </summary>
        private bool _recalculateRequiredDriveSpace;
        #endregion //Members

        #region Constructors

        public BootstrapperApplicationData()
        {
            _packages = new List<WixPackageProperty>();
            _payloads = new List<WixPayloadProperty>();
            _featureTree = new Dictionary<string, WixPackageFeatureInfo>();
            _packageExclusions = new List<string>();
            _featureExclusions = new List<string>();
            _requiredDriveSpace = 0;
            _recalculateRequiredDriveSpace = true;
        }

        #endregion //Constructors

        #region Properties

        public List<WixPayloadProperty> Payloads
        {
            get { return _payloads; }
        }

        public List<WixPackageProperty> Packages
        {
            get { return _packages; }
        }

        public Dictionary<string, WixPackageFeatureInfo> FeatureTree
        {
            get { return _featureTree; }
        }

        /// <summary>
        /// Gets the disk space required for all packages being provide and all
        /// features being provisioned.
        /// </summary>
        public long RequiredDriveSpace
        {
            get
            {
                // The result is cached until an exclusion changes or LoadXml reads a manifest.
                if(_recalculateRequiredDriveSpace == true)
                {
                    _requiredDriveSpace = GetRequiredDiskSpace();
                    _recalculateRequiredDriveSpace = false;
                }

                return _requiredDriveSpace;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Loads and parses the Xml string containing this class.
        /// </summary>
        /// <param name="xmlStr">Xml string to load/</param>
        public void LoadXml(string xmlStr)
        {
            //
            // This class uses the Xml manifest that was defined in Bundle.wxs
            //
            XmlDocument doc = new XmlDocument();
            // Setting the resolver to null stops DTDs and external entities in the manifest from
            // being fetched while it is parsed.
            doc.XmlResolver = null;
            doc.LoadXml(xmlStr);

            // Need to grab namespace to create valid node selection string
            String xmlns = doc.DocumentElement.GetAttribute("xmlns");
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(doc.NameTable);
            xmlnsManager.AddNamespace("x", xmlns);
            
            //
            // Get a list of payloads from document
            //
            XmlNodeList payloadNodeList = doc.SelectNodes("//x:WixPayloadProperties", xmlnsManager);

            //
            // Get a list of features from document
            //
            XmlNodeList featureNodeList = doc.SelectNodes("//x:WixPackageFeatureInfo", xmlnsManager);

            //
            // Get a list of packages from document
            //
            XmlNodeList packageNodeList = doc.SelectNodes("//x:WixPackageProperties", xmlnsManager);
            
            //
            // Create list from payload nodes
            //
            WixPayloadProperty payload;
            // Each call appends to the lists and does not clear them first, so loading twice gives
            // duplicate packages and payloads.
            foreach (XmlNode node in payloadNodeList)
            {
                payload = new WixPayloadProperty(node);
                _payloads.Add(payload);
            }

            //
            // Create list of packages
            //
            WixPackageProperty package;
            foreach (XmlNode node in packageNodeList)
            {
                package = new WixPackageProperty(node);
                _packages.Add(package);
            }

            // 
            // Create features and add to hierarchy
            // 

            //
            // We may not have an ordered tree to insert these into, so this algorithm
            // will have to be a little shady and hope it can eventually find a parent
            // for all children.
            //

            WixPackageFeatureInfo feature;
            // The tree is built in a local dictionary and only replaces _featureTree at the end,
            // so a throw partway through leaves the previous tree in place.
            Dictionary<string, WixPackageFeatureInfo> tempTree = new Dictionary<string, WixPackageFeatureInfo>();
            List<WixPackageFeatureInfo> featureOrphans = new List<WixPackageFeatureInfo>();
            
            foreach (XmlNode node in featureNodeList)
            {
                feature = new WixPackageFeatureInfo(node);
                // An empty Parent marks a top-level feature. A duplicate top-level Feature id
                // makes Add throw.
                if (feature.Parent.Length == 0) // top level features
                    tempTree.Add(feature.Feature, feature);
                else
                    featureOrphans.Add(feature);
            }

            //
            // Try to insert orphaned children
            //
            bool addedOrphan = false;
            // Children may appear before their parents in the manifest. Each pass attaches every
            // orphan whose parent is already in the tree. The loop stops when all are placed or
            // when a whole pass adds nothing. For example, with the order C(parent B), B(parent
            // A), A(top), pass 1 places B and pass 2 places C.
            do
            {   
                List<WixPackageFeatureInfo> processedOrphans = new List<WixPackageFeatureInfo>();
                addedOrphan = false;

                foreach (WixPackageFeatureInfo orphan in featureOrphans)
                {
                    if (addFeatureToFeatureTree(orphan, tempTree))
                    {
                        processedOrphans.Add(orphan);
                        addedOrphan = true;
                    }
                }
                
                // remove processed orphans
                foreach (WixPackageFeatureInfo pOrphan in processedOrphans)
                {
                    featureOrphans.Remove(pOrphan);
                }

            } while (featureOrphans.Count > 0 && addedOrphan == true);

            // Orphans whose parent never appears are dropped from the tree, so they count nothing
            // toward the disk space.
            if (featureOrphans.Count > 0)
                System.Diagnostics.Debug.WriteLine("Unable to Parse All Packages");

            // Save tree to member
            _featureTree = tempTree;
            _recalculateRequiredDriveSpace = true;
        }

        
        /// <summary>
        /// Loads and parses an Xml manifest file containing this class.
        /// </summary>
        /// <param name="Path">Full path to file to open.</param>
        public virtual void LoadXmlFile(string Path)
        {
            // The whole file is read as text before parsing. An exception here skips Close, and
            // the reader is left for the finalizer.
            StreamReader SR = new StreamReader(Path);
            String xmlStr;
            xmlStr = SR.ReadToEnd();
            SR.Close();

            LoadXml(xmlStr);
        }


        /// <summary>
        /// Recursive method to add features to the feature tree.
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="root"></param>
        private bool addFeatureToFeatureTree(WixPackageFeatureInfo feature, Dictionary<string, WixPackageFeatureInfo> root)
        {
            bool addedFeature = false;

            // The parent is searched depth-first. The first match anywhere in the tree wins, and
            // false means the parent is not placed yet.
            if (feature.Parent.Length == 0)
            {
                root.Add(feature.Feature, feature);
                addedFeature = true;
            }
            else if (root.Keys.Contains(feature.Parent)) // top level
            {
                root[feature.Parent].Children.Add(feature.Feature, feature);
                addedFeature = true;
            }
            else
            {
                foreach (string key in root.Keys)
                {
                    if (root[key].Children.Count > 0)
                    {
                        // Subtrees are only searched while no match has been found. A leaf node
                        // has no children, so it cannot be the parent looked for here; that check
                        // happens one level up.
                        addedFeature = addFeatureToFeatureTree(feature, root[key].Children);
                        if (addedFeature)
                            break;
                    }
                }
            }
            return addedFeature;
        }

        /// <summary>
        /// Iterates over all packages and uses the associated features to calculate required
        /// disk space.
        /// </summary>
        /// <returns>Returns an estimation of the required disk space for all packages.</returns>
        private long GetRequiredDiskSpace()
        {
            // The total is a sum of PackageSize, DownloadSize and feature sizes over the packages
            // that are not excluded. For example, package 10 + download 5, with features 3 and 2,
            // gives 20.
            long totalSpace = 0; // in bytes
            long featureDiskSpace = 0;
            long downloadAndPackageSpace = 0;


            // Iterate over packages
            foreach (WixPackageProperty package in _packages)
            {
                // Only calculate disk space for packages that aren't excluded
                if(_packageExclusions.Contains(package.Package) == false)
                {
                    // Uploading/downloading requires disk space
                    downloadAndPackageSpace += package.PackageSize + package.DownloadSize;

                    // Find all of the features for this package
                    if (CheckFeatureExistsForPackage(FeatureTree, package.Package) == true)
                    {
                        featureDiskSpace += getRequiredDiskSpaceForFeaturesInPackage(FeatureTree, package.Package);
                    }
                    else
                    {
                        featureDiskSpace += package.InstalledSize;
                    }
                }
            }

            totalSpace = downloadAndPackageSpace + featureDiskSpace;

            return totalSpace;
        }

        /// <summary>
        /// Tells whether a package contains any features in the provided tree
        /// </summary>
        /// <param name="fTree"></param>
        /// <param name="package"></param>
        /// <returns></returns>
        private bool CheckFeatureExistsForPackage(Dictionary<string, WixPackageFeatureInfo> fTree, string package)
        {
            bool status = false;

            foreach (string key in fTree.Keys)
            {
                // The match tests the node's Feature id against the exclusions, while the search
                // recurses only on nodes that did not match.
                if (fTree[key].Package == package && _featureExclusions.Contains(fTree[key].Feature) == false)
                {
                    status = true;
                    break;
                }
                else if (fTree[key].Children.Count > 0)
                {
                    status = CheckFeatureExistsForPackage(fTree[key].Children, package);
                    if (status)
                        break;
                }

            }

            return status;
        }

        /// <summary>
        /// Sums the size of the features of a package in the provided tree that are not excluded
        /// </summary>
        /// <param name="fTree"></param>
        /// <param name="package"></param>
        /// <returns></returns>
        private long getRequiredDiskSpaceForFeaturesInPackage(Dictionary<string, WixPackageFeatureInfo> fTree, string package)
        {
            long space = 0;

            foreach (string key in fTree.Keys)
            {
                // An excluded feature also drops its whole subtree. Children are only summed under
                // a feature that is included and belongs to this package, so a package's features
                // nested under another package's feature are not reached.
                if(fTree[key].Package == package && _featureExclusions.Contains(key) == false)
                {
                    space += fTree[key].Size;

                    if(fTree[key].Children.Count > 0)
                        space += getRequiredDiskSpaceForFeaturesInPackage(fTree[key].Children, package);
                }
                    
            }

            return space;
        }

        /// <summary>
        /// Sums the size of the excluded features of a package in the provided tree
        /// </summary>
        /// <param name="fTree"></param>
        /// <param name="package"></param>
        /// <returns></returns>
        private long getDiskSpaceForExcludedFeaturesInPackage(Dictionary<string, WixPackageFeatureInfo> fTree, string package)
        {
            long space = 0;

            foreach (string key in fTree.Keys)
            {
                // This sums the top-level excluded features, but their children are summed with
                // the included-feature rule.
                if (fTree[key].Package == package && _featureExclusions.Contains(key))
                {
                    space += fTree[key].Size;

                    if (fTree[key].Children.Count > 0)
                        space += getRequiredDiskSpaceForFeaturesInPackage(fTree[key].Children, package);
                }

            }

            return space;
        }

        /// <summary>
        /// Gets the payload name for a wix package. Useful for determining the name of the file to pass to MSIEXEC
        /// </summary>
        /// <param name="package">Package code of the package you want to query for the payload.</param>
        /// <returns>The name of the payload (typically the main executable for a package).</returns>
        public string GetPayloadFilename(string package)
        {
            string payloadName = null;
            foreach (WixPayloadProperty payload in this.Payloads)
            {
                // The package's main payload is the one whose Payload id equals its Package id.
                // The method returns null when none matches.
                if (payload.Package == package && payload.Package == payload.Payload)
                {
                    payloadName = payload.Name;
                    break;
                }
            }

            return payloadName;
        }

        /// <summary>
        /// Excludes packages based on their package code.
        /// </summary>
        /// <param name="package"></param>
        public void AddPackageExclusion(string package)
        {
            // Duplicates are allowed and harmless, because the checks only use Contains.
            _packageExclusions.Add(package);
            _recalculateRequiredDriveSpace = true;
        }

        /// <summary>
        /// Excludes features from the chained package based on their feature id.
        /// </summary>
        /// <param name="feature"></param>
        public void AddFeatureExclusion(string feature)
        {
            _featureExclusions.Add(feature);
            _recalculateRequiredDriveSpace = true;
        }

        /// <summary>
        /// Clears the currently configured package and feature exclusions.
        /// </summary>
        public void ClearAllExclusions()
        {
            // The next read of RequiredDriveSpace recomputes the full, unexcluded total.
            _packageExclusions.Clear();
            _featureExclusions.Clear();
            _recalculateRequiredDriveSpace = true;
        }
        #endregion
    } //class BootstrapperApplicationData
}
