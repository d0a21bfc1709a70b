/*
 * Represents one node of a project folder tree read from XML, with a parent link, subfolders,
 * selectables and counters that callers fill in after deserializing. Callers build the tree with
 * SetParentFolder, AddSubFolder and the selectable methods. RefreshChildCounts then recomputes
 * descendant counts over the whole subtree. SanitizeProjectFolder prunes empty branches bottom-up
 * and can switch SelectableCount to the XML ContentCounts for one content type ("paged mode"). The
 * other types describe the counts block and the two list roots, current and legacy.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace XR.External
{
    [XmlType("Folder")]
    public class ProjectFolder : ModelListingSelectable, IEquatable<ProjectFolder>
    {
        /// <summary>
        /// Id is the only value Equals compares, so two folders with the same Id are equal even if
        /// every other field differs.
        /// </summary>
        [XmlElement("Id")] 
        public Guid Id;
        [XmlElement("Name")] 
        public string Name;
        [XmlElement("Description")] 
        public string Description;
        [XmlElement("Type")] 
        public string Type;
        [XmlElement("ParentId")] 
        public Guid ParentId;
        [XmlElement("ContentCounts")] 
        public ProjectFolderContentCounts ContentCounts;

        public ProjectFolder ParentFolder => _parentFolder;
        /// <summary>
        /// Reads the raw _selectableCount, not SelectableCount, so paged mode never changes this
        /// total.
        /// </summary>
        public int TotalChildCount => _folderCount + _selectableCount;
        public int FoldersCount => _folderCount;
        /// <summary>
        /// In paged mode with ContentCounts present, returns the XML-reported count for the paged
        /// type summed over this folder and all remaining subfolders. Otherwise it returns
        /// _selectableCount, which holds the direct count or, after RefreshChildCounts, the
        /// recursive total.
        /// </summary>
        public int SelectableCount
        {
            get
            {
                if (ContentCounts != null && _inPagedMode)
                {
                    return GetContentCountRecursive(_pagedModeSelectableType);
                }
                
                return _selectableCount;
            }
        }
        public bool IsCommonFolder => _isCommonFolder;

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.ProjectFolder;
        /// <summary>
        /// Both lists hold direct children only; recursive totals come from walking _subFolders.
        /// </summary>
        private readonly List<ProjectFolder> _subFolders = new List<ProjectFolder>();
        private readonly List<ModelListingSelectable> _projectSelectables = new List<ModelListingSelectable>();

        private ProjectFolder _parentFolder;
        /// <summary>
        /// Flattened cache built on the first GetAllSelectables call and returned unchanged on
        /// every later call.
        /// </summary>
        private List<ModelListingSelectable> _allSelectables;

        // This is for populating the sub folder and selectable counts.
        // This is implemented here so it's not serialized from the server.
        private int _folderCount;
        /// <summary>
        /// Holds the direct count while items are being added, or the whole-subtree count after
        /// RefreshChildCounts.
        /// </summary>
        private int _selectableCount;
        /// <summary>
        /// Both paged fields are set only by SanitizeProjectFolder and are read by SelectableCount.
        /// </summary>
        private bool _inPagedMode;
        private EModelListingSelectableType _pagedModeSelectableType;
        private bool _isCommonFolder;

        #region equality_operators
        /// <summary>
        /// A null argument logs an error and returns false instead of throwing.
        /// </summary>
        public bool Equals(ProjectFolder other)
        {
            if (other == null)
            {
                Debug.LogError("In ProjectFolder equality operator, other ProjectFolder is null");
                return false;
            }

            return Id.Equals(other.Id);
        }
        #endregion
        /// <summary>
        /// Copies only the XML-bound fields. The parent link, subfolders, selectables, counters and
        /// flags start empty, and ContentCounts is a shared reference to the same object.
        /// </summary>
        public ProjectFolder Clone()
        {
            return new ProjectFolder()
            {
                Id = Id,
                Name = Name,
                Description = Description,
                Type = Type,
                ParentId = ParentId,
                ContentCounts = ContentCounts,
            };
        }
        public void SetParentFolder(ProjectFolder parentFolder)
        {
            _parentFolder = parentFolder;
        }
        
        /// <summary>
        /// Does not set the child's parent; callers link it separately with SetParentFolder.
        /// </summary>
        public void AddSubFolder(ProjectFolder projectFolder)
        {
            _subFolders.Add(projectFolder);
            _folderCount++;
        }

        /// <summary>
        /// Applies the flag to this folder and every subfolder added so far, recursing through the
        /// whole subtree.
        /// </summary>
        public void SetIsCommonFolder(bool isCommonFolder)
        {
            _isCommonFolder = isCommonFolder;
            foreach (var subFolder in _subFolders)
            {
                subFolder.SetIsCommonFolder(isCommonFolder);
            }
        }

        public void AddProjectSelectable(ModelListingSelectable modelListingSelectable)
        {
            _projectSelectables.Add(modelListingSelectable);
            _selectableCount++;
        }

        /// <summary>
        /// A null array is ignored and leaves both the list and the count unchanged.
        /// </summary>
        public void AddProjectSelectables(ModelListingSelectable[] modelListingSelectables)
        {
            if (modelListingSelectables != null)
            {
                // Old experiences won't have this data.
                _projectSelectables.AddRange(modelListingSelectables);
                _selectableCount += modelListingSelectables.Length;
            }
        }

        /// <summary>
        /// Replaces the contents: clears the list and count, then adds, so a null array leaves the
        /// folder with no selectables.
        /// </summary>
        public void SetProjectSelectables(ModelListingSelectable[] modelListingSelectables)
        {
            _projectSelectables.Clear();
            _selectableCount = 0;
            AddProjectSelectables(modelListingSelectables);
        }

        /// <summary>
        /// Acts only when both items are CADFiles. It replaces the first stored CADFile that equals
        /// the new item, matched against the new one rather than the old, and leaves the count
        /// unchanged.
        /// </summary>
        public void UpdateProjectSelectable(ModelListingSelectable oldModelListingSelectable,
            ModelListingSelectable newModelListingSelectable)
        {
            if (oldModelListingSelectable.SelectableType == newModelListingSelectable.SelectableType
                && oldModelListingSelectable.SelectableType == EModelListingSelectableType.CADFile)
            {
                var newCADFile = newModelListingSelectable as CADFile;
                for (var i = 0; i < _projectSelectables.Count; i++)
                {
                    if (_projectSelectables[i] is CADFile && ((CADFile)_projectSelectables[i]).Equals(newCADFile))
                    {
                        _projectSelectables[i] = newModelListingSelectable;
                        return;
                    }
                }
            }
        }

        public void ClearSelectables()
        {
            _projectSelectables.Clear();
            _selectableCount = 0;
        }

        public ProjectFolder[] GetSubFolders()
        {
            return _subFolders.ToArray();
        }

        public ModelListingSelectable[] GetProjectSelectables()
        {
            return _projectSelectables.ToArray();
        }

        /// <summary>
        /// Collects this folder's selectables first, then each subfolder's flattened list in
        /// subfolder order, giving a depth-first, pre-order result.
        /// </summary>
        public List<ModelListingSelectable> GetAllSelectables()
        {
            if (_allSelectables == null)
            {
                _allSelectables = new List<ModelListingSelectable>();
                _allSelectables.AddRange(_projectSelectables);
                for (var i = 0; i < _subFolders.Count; i++)
                {
                    _allSelectables.AddRange(_subFolders[i].GetAllSelectables());
                }
            }

            return _allSelectables;
        }

        /// <summary>
        /// Recomputes both counters for every folder in the subtree. For example, if A contains B
        /// and B contains C, C gets 0 folders, B gets 1 and A gets 1 + 1 = 2.
        /// </summary>
        public void RefreshChildCounts()
        {
            _folderCount = 0;
            _selectableCount = 0;
            CountSubFolders();
            CountModels();
        }

        /// <summary>
        /// Returns true when this folder ends up empty, so the parent removes it. The same content
        /// type and mode are stored on every folder visited.
        /// </summary>
        public bool SanitizeProjectFolder(EModelListingSelectableType contentType, bool usePagedLogic)
        {
            _pagedModeSelectableType = contentType;
            _inPagedMode = usePagedLogic;
            
            // Walks backwards so RemoveAt does not shift the indices of subfolders still to be
            // visited.
            for (var i = _subFolders.Count - 1; i >= 0; i--)
            {
                var isRemoved = _subFolders[i].SanitizeProjectFolder(contentType, usePagedLogic);
                if (isRemoved)
                {
                    _subFolders.RemoveAt(i);
                }
            }

            if (usePagedLogic)
            {
                // Paged mode judges emptiness only by this folder's own XML count for the content
                // type plus any surviving subfolders.
                return GetContentCountImmediate(contentType) == 0 && _subFolders.Count == 0;
            }

            // With paged mode off, SelectableCount reads _selectableCount.
            return SelectableCount == 0 && _subFolders.Count == 0;
        }

        /// <summary>
        /// Threads a running total through a depth-first walk. For example, a folder reporting 2
        /// models with one child reporting 3 gives 5.
        /// </summary>
        private int GetContentCountRecursive(EModelListingSelectableType contentType, int runningTotal = 0)
        {
            runningTotal += GetContentCountImmediate(contentType);
            foreach (var subFolder in _subFolders)
            {
                runningTotal = subFolder.GetContentCountRecursive(contentType, runningTotal);
            }

            return runningTotal;
        }

        /// <summary>
        /// A null ContentCounts or any content type not listed gives 0.
        /// </summary>
        private int GetContentCountImmediate(EModelListingSelectableType contentType)
        {
            if(ContentCounts == null){ return 0; }
            switch (contentType)
            {
                case EModelListingSelectableType.CADFile:
                    return ContentCounts.Models;
                case EModelListingSelectableType.Experience:
                    return ContentCounts.Experiences;
                case EModelListingSelectableType.Guide:
                    return ContentCounts.Guides;
                case EModelListingSelectableType.Panoramic:
                    return ContentCounts.PanoramicViewerFiles;
                default:
                    return 0;
            }
        }
        
        /// <summary>
        /// Builds the path from the root down. With root "A" and child "B", multi-line output is "
        /// &gt; A" on one line and "  &gt; B" on the next; single-line output is " &gt; A &gt; B".
        /// </summary>
        public void GetProjectFolderPath(StringBuilder stringBuilder, out int folderDepth, bool isMultiLine = true)
        {
            folderDepth = 0;
            // Recursing first writes the ancestors before this name and sets folderDepth to the
            // number of ancestors, which is also this level's indentation.
            _parentFolder?.GetProjectFolderPath(stringBuilder, out folderDepth, isMultiLine);
            if (isMultiLine)
            {
                stringBuilder.Append(new string(' ', folderDepth));
            }
            stringBuilder.Append(" > ");
            stringBuilder.Append(Name);
            if (isMultiLine)
            {
                stringBuilder.AppendLine();
            }
            // After the increment, folderDepth counts the levels from the root through this
            // folder, so the root returns 1.
            folderDepth++;
        }

        /// <summary>
        /// Returns the number of descendant folders at every depth and stores it in _folderCount.
        /// </summary>
        private int CountSubFolders()
        {
            _folderCount = 0;
            for (var i = 0; i < _subFolders.Count; i++)
            {
                _folderCount += _subFolders[i].CountSubFolders();
            }

            _folderCount += _subFolders.Count;
            return _folderCount;
        }

        /// <summary>
        /// Returns the number of selectables in this folder and all its descendants and stores it
        /// in _selectableCount.
        /// </summary>
        private int CountModels()
        {
            _selectableCount = 0;
            for (var i = 0; i < _subFolders.Count; i++)
            {
                _selectableCount += _subFolders[i].CountModels();
            }

            _selectableCount += _projectSelectables.Count;
            return _selectableCount;
        }
    }

    /// <summary>
    /// XML element names differ from the field names. Only Models, Experiences, Guides and
    /// PanoramicViewerFiles are read by GetContentCountImmediate.
    /// </summary>
    [XmlType("ContentCounts")]
    public class ProjectFolderContentCounts
    {
        [XmlElement("Model")]
        public int Models;
        [XmlElement("Experience")]
        public int Experiences;
        [XmlElement("Guide")]
        public int Guides;
        [XmlElement("NonProc")]
        public int NonProcFiles;
        [XmlElement("ScanData")]
        public int PointCloudScans;
        [XmlElement("Viewer360")]
        public int PanoramicViewerFiles;
        [XmlElement("QrCodeImageTarget")]
        public int QRCodeImageTargets;
        [XmlElement("Subfolder")]
        public int Subfolders;
    }
    
    /// <summary>
    /// Root for current folder listings, where each folder is a "Folder" element.
    /// </summary>
    [XmlRoot("ArrayOfFolder")]
    public class ProjectFolderList
    {
        [XmlElement("Folder")]
        public ProjectFolder[] ProjectFolders;
    }
    
    /// <summary>
    /// Root for legacy listings, where a "Table" element holds folders named "FolderName".
    /// </summary>
    [XmlRoot("Table")]
    public class ProjectFolderListLegacy
    {
        [XmlElement("FolderName")]
        public ProjectFolder[] ProjectFolders;
    }
}
