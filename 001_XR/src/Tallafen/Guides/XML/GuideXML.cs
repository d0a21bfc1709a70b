using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Tallafen.Guides.Comments;
using UnityEngine;
using XR.External;

namespace Tallafen.Guides.XML
{
    /// <summary>
    /// Root of the guide file ("guide.xml" inside the "guide.exp" package). Vectors, rotations and
    /// colours are kept as the space separated strings GuidesHelpers reads and writes.
    /// </summary>
    [XmlRoot("guide")]
    public class GuideXML
    {
        [XmlAttribute("id")] public Guid Id;
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("appVersion")] public string AppVersion;
        [XmlAttribute("saved")] public DateTime SaveDate;
        /// <summary>
        /// Percentage of the steps that must pass for the guide to be passed.
        /// </summary>
        [XmlAttribute("passRate")] public int PassRate = 100;
        [XmlAttribute("protected")] public bool Protected;

        [XmlArray("tasks"), XmlArrayItem("task")] public List<TaskXML> Tasks = new List<TaskXML>();
        [XmlArray("models"), XmlArrayItem("model")] public List<ModelXML> Models = new List<ModelXML>();
        [XmlArray("shapes"), XmlArrayItem("shape")] public List<ShapeXML> Shapes = new List<ShapeXML>();
        [XmlArray("tools"), XmlArrayItem("tool")] public List<ToolXML> Tools = new List<ToolXML>();
        [XmlArray("media"), XmlArrayItem("item")] public List<MediaXML> Media = new List<MediaXML>();
        [XmlArray("pointClouds"), XmlArrayItem("pointCloud")] public List<PointCloudXML> PointClouds = new List<PointCloudXML>();
        [XmlArray("comments"), XmlArrayItem("comment")] public List<CommentXML> Comments = new List<CommentXML>();
    }

    public class TaskXML
    {
        [XmlAttribute("id")] public Guid TaskID;
        [XmlAttribute("name")] public string Name;
        [XmlElement("step")] public List<StepXML> Steps = new List<StepXML>();
    }

    public class StepXML
    {
        [XmlAttribute("id")] public Guid StepID;
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("critical")] public bool Critical;
        /// <summary>
        /// Empty when the step has no tether.
        /// </summary>
        [XmlAttribute("tether")] public string TetherPosition = "";
        [XmlElement("description")] public string Description = "";
    }

    /// <summary>
    /// One ghost (target pose) of an object on one step.
    /// </summary>
    public class GhostXML
    {
        [XmlAttribute("type")] public GhostType Type;
        [XmlAttribute("position")] public string Position;
        [XmlAttribute("rotation")] public string Rotation;
        [XmlAttribute("comment")] public string SnapComment = "";
    }

    /// <summary>
    /// The state of one guide object on one step.
    /// </summary>
    public class StepStateXML
    {
        [XmlAttribute("step")] public Guid StepId;
        [XmlAttribute("active")] public bool Active = true;
        [XmlAttribute("position")] public string Position = "";
        [XmlAttribute("rotation")] public string Rotation = "";
        [XmlAttribute("assembled")] public bool Assembled;
        [XmlAttribute("select")] public bool SelectionRequired;
        [XmlAttribute("label")] public bool ShowLabel;
        [XmlAttribute("linkAutomovers")] public bool LinkAutomovers;
        [XmlElement("ghost")] public List<GhostXML> Ghosts = new List<GhostXML>();

        /// <summary>
        /// A copy for another step, without the ghosts and requirements that belong to this step.
        /// </summary>
        public StepStateXML CopyTo(Guid stepId)
        {
            return new StepStateXML
            {
                StepId = stepId,
                Active = Active,
                Position = Position,
                Rotation = Rotation,
                Assembled = Assembled,
                LinkAutomovers = LinkAutomovers
            };
        }
    }

    public class ConstraintsXML
    {
        [XmlAttribute("lockMove")] public string ManipulationLocks = "False False False";
        [XmlAttribute("lockRotate")] public string RotationLocks = "False False False";
        [XmlAttribute("limitsX")] public string LimitsX = "0 360";
        [XmlAttribute("limitsY")] public string LimitsY = "0 360";
        [XmlAttribute("limitsZ")] public string LimitsZ = "0 360";
        [XmlAttribute("pivot")] public string Pivot = "";
        [XmlAttribute("position")] public string OriginalPosition = "";
        [XmlAttribute("rotation")] public string OriginalRotation = "";
        [XmlAttribute("localPosition")] public string LocalOriginalPosition = "";
        [XmlAttribute("localRotation")] public string LocalOriginalRotation = "";
    }

    /// <summary>
    /// Base of every object placed in a guide: a name and one state per step.
    /// </summary>
    public abstract class GuideObjectXML
    {
        [XmlAttribute("name")] public string Name;
        [XmlElement("state")] public List<StepStateXML> States = new List<StepStateXML>();
    }

    public class ComponentXML : GuideObjectXML
    {
        [XmlAttribute("cadPosition")] public bool LoadedInCADPosition;
        [XmlAttribute("cadPos")] public string CADPosition = "";
        [XmlAttribute("cadRot")] public string CADRotation = "";
        [XmlElement("constraints")] public ConstraintsXML Constraints;
    }

    public class AssemblyXML : GuideObjectXML
    {
        [XmlAttribute("cadPosition")] public bool LoadedInCADPosition;
        [XmlAttribute("cadPos")] public string CADPosition = "";
        [XmlAttribute("cadRot")] public string CADRotation = "";
        [XmlElement("node")] public List<AssemblyNodeXML> Nodes = new List<AssemblyNodeXML>();
        [XmlElement("group")] public List<GroupXML> Groups = new List<GroupXML>();
    }

    /// <summary>
    /// A node detached from its assembly; NodeRef is the CAD node reference string.
    /// </summary>
    public class AssemblyNodeXML : GuideObjectXML
    {
        [XmlAttribute("ref")] public string NodeRef;
        [XmlAttribute("cadPos")] public string CADLocalPosition = "";
        [XmlAttribute("cadRot")] public string CADLocalRotation = "";
        [XmlElement("constraints")] public ConstraintsXML Constraints;
    }

    public class GroupXML : GuideObjectXML
    {
        [XmlIgnore] public string GroupName { get => Name; set => Name = value; }
        [XmlElement("member")] public List<string> Nodes = new List<string>();
    }

    public class AnimatedModelXML : GuideObjectXML
    {
        [XmlAttribute("hideScenery")] public bool HideScenery;
    }

    public class ModelXML
    {
        [XmlAttribute("id")] public Guid Id;
        [XmlAttribute("name")] public string Name;
        [XmlElement("component")] public List<ComponentXML> Components = new List<ComponentXML>();
        [XmlElement("assembly")] public List<AssemblyXML> Assemblies = new List<AssemblyXML>();
        [XmlElement("animated")] public List<AnimatedModelXML> AnimatedModels = new List<AnimatedModelXML>();

        /// <summary>
        /// The model as the web service lists it; null when it is not on the server.
        /// </summary>
        [XmlIgnore] public CADFile CADFile;
        [XmlIgnore] public Sprite Sprite;
    }

    public class ShapeInstanceXML : GuideObjectXML
    {
        [XmlAttribute("label")] public string Label = "";
        [XmlAttribute("animation")] public ShapeAnimationType Animation;
        [XmlAttribute("curvature")] public ArrowCurvature Curvature;
        [XmlAttribute("hand")] public HandType HandType;
        [XmlAttribute("colour")] public string Colour = "";
        [XmlAttribute("scale")] public string Scale = "";
    }

    public class ShapeXML
    {
        /// <summary>
        /// The shape library key (Shape.Name).
        /// </summary>
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("type")] public ShapeType Type;
        [XmlElement("instance")] public List<ShapeInstanceXML> ShapeInstances = new List<ShapeInstanceXML>();
        [XmlIgnore] public Sprite Thumbnail { get; private set; }

        public void SetThumbnail(Sprite sprite)
        {
            Thumbnail = sprite;
        }
    }

    public class ToolInstanceXML : GuideObjectXML
    {
    }

    public class ToolXML
    {
        /// <summary>
        /// The ActivatorType name of the activators in this list.
        /// </summary>
        [XmlAttribute("name")] public string Name;
        [XmlElement("instance")] public List<ToolInstanceXML> Instances = new List<ToolInstanceXML>();
    }

    public class MediaInstanceXML : GuideObjectXML
    {
    }

    public class MediaXML
    {
        [XmlAttribute("id")] public Guid Id;
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("modified")] public DateTime ModifiedDate;
        [XmlElement("instance")] public List<MediaInstanceXML> Instances = new List<MediaInstanceXML>();

        /// <summary>
        /// Set by the media manager once it has fetched the file into the cache.
        /// </summary>
        [XmlIgnore] public string CachedFile;
        [XmlIgnore] public Sprite Sprite;
        [XmlIgnore] public bool IsImage => GuideMediaManager.IsImageFile(Name);
    }

    public class PointCloudXML : GuideObjectXML
    {
        [XmlAttribute("id")] public Guid Id;
        [XmlAttribute("readEvery")] public uint ReadOneLineInEvery = 1;
    }

    public class CommentXML
    {
        [XmlAttribute("id")] public Guid CommentId;
        [XmlAttribute("step")] public Guid StepId;
        [XmlAttribute("author")] public string Author;
        [XmlAttribute("date")] public DateTime Date;
        [XmlAttribute("type")] public GuideCommentType Type;
        [XmlElement("text")] public string Text = "";
        /// <summary>
        /// PNG bytes of a picture comment.
        /// </summary>
        [XmlElement("picture", DataType = "base64Binary")] public byte[] Picture;
    }
}
