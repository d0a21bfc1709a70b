/*
 * Holds one guide's data tree and links each live guide object to the entries that describe it.
 * Objects are linked either to entries read from the guide (the PairWith methods) or to entries
 * made for them (the CreateNew methods). From then on the object getters and setters reach the
 * object's per-step state list through that link. States are made lazily: reading or writing an
 * object on a step it has no state for makes one from a neighbouring step, so getters can add data
 * too. Step order is the tasks' steps flattened in task order, and removing a step or task also
 * strips its states and comments from all object entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.Comments;
using Tallafen.Guides.XML;
using UnityEngine;
using XR.External;
using XR.General;

namespace Tallafen.Guides
{
    /// <summary>
    /// Keeps the data of the loaded guide: its tasks and steps in order, the models, shapes, tools,
    /// media, point clouds and comments, and the state of every guide object on every step. Guide
    /// objects are paired with their data when they are created, and read and write it through
    /// this class.
    /// </summary>
    public class GuideDataManager
    {
        /// <summary>
        /// What a guide object is paired with: its own data and the lists that hold it.
        /// </summary>
        private class Pairing
        {
            /// <summary>
            /// The object's own entry, whose States list holds its per-step states; RemoveFromData
            /// chooses the list to take it out of by this entry's type.
            /// </summary>
            public GuideObjectXML Data;
            /// <summary>
            /// Set for components, assemblies and animated models, and copied from the assembly's
            /// pairing for detached nodes and groups, so GetSprite finds the model thumbnail for
            /// those too.
            /// </summary>
            public ModelXML Model;
            /// <summary>
            /// The parent AssemblyXML of a node or group entry; RemoveFromData removes node and
            /// group entries from its Nodes or Groups list.
            /// </summary>
            public AssemblyXML Assembly;
            /// <summary>
            /// The shape type entry whose ShapeInstances list holds the instance; its Thumbnail is
            /// what GetSprite returns for shapes.
            /// </summary>
            public ShapeXML Shape;
            /// <summary>
            /// The tool entry, found by the activator type's name, whose Instances list holds the
            /// object's entry.
            /// </summary>
            public ToolXML Tool;
            /// <summary>
            /// The media entry whose Instances list holds the object's entry; GetMedia,
            /// GetMediaIdFromMediaItem and GetSprite read it.
            /// </summary>
            public MediaXML Media;
        }

        /// <summary>
        /// One pairing per object: pairing an object again replaces its earlier pairing. Objects
        /// not in here count as having no data, so their getters return defaults and their setters
        /// do nothing.
        /// </summary>
        private readonly Dictionary<GuidesObject, Pairing> _pairings = new Dictionary<GuidesObject, Pairing>();

        /// <summary>
        /// Never null once the constructor has run, since a null argument is replaced by a fresh
        /// GuideXML.
        /// </summary>
        public GuideXML Data { get; }

        public List<TaskXML> Tasks => Data.Tasks;
        /// <summary>
        /// Every step of the guide, in order: the steps of the first task, then of the second...
        /// </summary>
        public List<Guid> Steps => Data.Tasks.SelectMany(t => t.Steps).Select(s => s.StepID).ToList();
        public List<ModelXML> Models => Data.Models;
        public List<ShapeXML> Shapes => Data.Shapes;
        public List<ToolXML> Tools => Data.Tools;
        public List<MediaXML> Media => Data.Media;
        public List<PointCloudXML> PointClouds => Data.PointClouds;
        public List<CommentXML> Comments => Data.Comments;

        public string GuideName => Data.Name;
        public bool GuideProtected => Data.Protected;
        public int PassRate => Data.PassRate;

        /// <summary>
        /// Registers itself with the guides manager, gives the guide a first task and step when it
        /// has none, and looks up the guide's models on the web service.
        /// </summary>
        public GuideDataManager(GuideXML data)
        {
            // A null guide gets an empty GuideXML, whose task list is then filled below.
            Data = data ?? new GuideXML();
            // AddTask already gives the new task its first step, so the loop below only acts on
            // tasks read from data that came with no steps.
            if (Data.Tasks.Count == 0)
            {
                AddTask("Task 1", 0);
            }
            foreach (var task in Data.Tasks)
            {
                if (task.Steps.Count == 0)
                {
                    AddStep(task.TaskID, 0);
                }
            }

            // GuidesManager.Instance must exist at this point; registration comes before the model
            // lookup below.
            GuidesManager.Instance.SetDataManager(this);

            // Runs on this thread: the constructor returns only after every model has been looked
            // up or has failed.
            FindModelFiles();
        }

        #region Guide

        public void SetGuideProtected(bool isProtected)
        {
            Data.Protected = isProtected;
        }

        public void SetPassRate(int passRate)
        {
            // The pass rate is kept as a percentage: 150 is stored as 100 and -5 as 0.
            Data.PassRate = Mathf.Clamp(passRate, 0, 100);
        }

        #endregion

        #region Tasks and steps

        public Guid GetTaskId(Guid stepId)
        {
            // A step that belongs to no task gives Guid.Empty.
            var task = FindTaskOfStep(stepId);
            return task == null ? Guid.Empty : task.TaskID;
        }

        public int GetTaskIndex(Guid taskId)
        {
            // Gives -1 when no task has the id.
            return Data.Tasks.FindIndex(t => t.TaskID == taskId);
        }

        /// <summary>
        /// The index of the step within its task.
        /// </summary>
        public int GetStepIndex(Guid stepId)
        {
            // This index counts within the task, not the guide: with tasks [A, B] and [C], step C
            // has index 0 here but index 2 in Steps.
            var task = FindTaskOfStep(stepId);
            return task == null ? -1 : task.Steps.FindIndex(s => s.StepID == stepId);
        }

        public List<Guid> GetStepsInTask(Guid taskId)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            // An unknown task gives a new empty list; the ids are gathered into a new list, so
            // adding to or removing from it changes no task.
            return task == null ? new List<Guid>() : task.Steps.Select(s => s.StepID).ToList();
        }

        /// <summary>
        /// Guid.Empty when the step is the last one.
        /// </summary>
        public Guid GetNextStep(Guid stepId)
        {
            // Steps builds a new flattened list on each access, so it is read once into a local.
            var steps = Steps;
            int index = steps.IndexOf(stepId);
            // Example with steps [A, B, C]: B gives C; C, at index 2 which is not below 2, gives
            // Guid.Empty; an unknown step, at index -1, gives Guid.Empty too.
            return index >= 0 && index < steps.Count - 1 ? steps[index + 1] : Guid.Empty;
        }

        /// <summary>
        /// Guid.Empty when the step is the first one.
        /// </summary>
        public Guid GetPreviousStep(Guid stepId)
        {
            var steps = Steps;
            int index = steps.IndexOf(stepId);
            // Index 0 (the first step) and -1 (an unknown step) both give Guid.Empty.
            return index > 0 ? steps[index - 1] : Guid.Empty;
        }

        public List<Guid> GetPreviousSteps(Guid stepId)
        {
            var steps = Steps;
            int index = steps.IndexOf(stepId);
            // The steps strictly before the given one, in guide order: for [A, B, C] and C this is
            // [A, B]; the first step or an unknown one gives an empty list.
            return index > 0 ? steps.GetRange(0, index) : new List<Guid>();
        }

        public List<Guid> GetFutureSteps(Guid stepId)
        {
            var steps = Steps;
            int index = steps.IndexOf(stepId);
            // The steps strictly after the given one: for [A, B, C] and A, GetRange(1, 2) gives
            // [B, C]; for C, GetRange(3, 0) gives an empty list; an unknown step also gives an
            // empty list.
            return index >= 0 ? steps.GetRange(index + 1, steps.Count - index - 1) : new List<Guid>();
        }

        /// <summary>
        /// True when step1 comes later in the guide than step2.
        /// </summary>
        public bool StepIsAfter(Guid step1, Guid step2)
        {
            var steps = Steps;
            int index1 = steps.IndexOf(step1);
            int index2 = steps.IndexOf(step2);
            // Unknown steps compare as false either way, and a step is never after itself.
            return index1 >= 0 && index2 >= 0 && index1 > index2;
        }

        public bool StepIsCritical(Guid stepId)
        {
            var step = FindStep(stepId);
            // Unknown steps count as not critical.
            return step != null && step.Critical;
        }

        public string GetStepDescription(Guid stepId)
        {
            var step = FindStep(stepId);
            // An unknown step gives an empty description.
            return step == null ? string.Empty : step.Description;
        }

        public string GetStepName(Guid stepId)
        {
            var step = FindStep(stepId);
            return step == null ? string.Empty : step.Name;
        }

        public string GetTaskName(Guid taskId)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            return task == null ? string.Empty : task.Name;
        }

        public void SetStepDescription(Guid stepId, string description)
        {
            var step = FindStep(stepId);
            // A null description is stored as an empty string; an id that matches no step changes
            // nothing.
            if (step != null) step.Description = description ?? string.Empty;
        }

        public void SetStepName(Guid stepId, string name)
        {
            var step = FindStep(stepId);
            // Unlike the description, a null name is stored as it is.
            if (step != null) step.Name = name;
        }

        public void SetStepCritical(Guid stepId, bool critical)
        {
            var step = FindStep(stepId);
            if (step != null) step.Critical = critical;
        }

        public void SetTaskName(Guid taskId, string name)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            if (task != null) task.Name = name;
        }

        /// <summary>
        /// Inserts a task at the given index (clamped to the list) with one empty step, and returns
        /// its id.
        /// </summary>
        public Guid AddTask(string name, int index)
        {
            // Steps and all per-step data refer to tasks and steps only by these ids, so each new
            // task gets a new Guid.
            var task = new TaskXML { TaskID = Guid.NewGuid(), Name = name };
            // Clamping puts an index past the end at the end and a negative index at the start:
            // with 2 tasks, index 5 inserts at 2.
            Data.Tasks.Insert(Mathf.Clamp(index, 0, Data.Tasks.Count), task);
            // Every new task gets one step at once, so it has a place in Steps from the start.
            AddStep(task.TaskID, 0);
            return task.TaskID;
        }

        /// <summary>
        /// Inserts a step into a task at the given index (clamped to the task) and returns its id,
        /// or Guid.Empty when there is no such task. Objects keep on the new step the state they
        /// have on the step before it.
        /// </summary>
        public Guid AddStep(Guid taskId, int index)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            if (task == null)
            {
                return Guid.Empty;
            }
            // The default name counts the task's steps before insertion, whatever the index:
            // inserting at index 0 into a task of 2 steps names the new step Step 3.
            var step = new StepXML { StepID = Guid.NewGuid(), Name = "Step " + (task.Steps.Count + 1) };
            // No object states are added for the new step here; GetState makes each object's state
            // for it on the first read or write.
            task.Steps.Insert(Mathf.Clamp(index, 0, task.Steps.Count), step);
            return step.StepID;
        }

        /// <summary>
        /// Removes a step with its object states and comments. The last step of the guide cannot be
        /// removed; a task left without steps is removed with it.
        /// </summary>
        public bool RemoveStep(Guid stepId)
        {
            var task = FindTaskOfStep(stepId);
            // Steps.Count counts the whole guide, so a task's only step can go while other tasks
            // still have steps, but the guide keeps at least one step.
            if (task == null || Steps.Count <= 1)
            {
                return false;
            }

            task.Steps.RemoveAll(s => s.StepID == stepId);
            // An emptied task is removed, so no task is left without steps.
            if (task.Steps.Count == 0)
            {
                Data.Tasks.Remove(task);
            }

            // AllObjectData covers every entry in the guide, paired with an object or not, so no
            // state for the removed step stays behind.
            foreach (var objectData in AllObjectData())
            {
                objectData.States.RemoveAll(s => s.StepId == stepId);
            }
            // Comments made on the step go with it.
            Data.Comments.RemoveAll(c => c.StepId == stepId);
            return true;
        }

        /// <summary>
        /// Removes a task and all its steps, unless it is the only task.
        /// </summary>
        public bool RemoveTask(Guid taskId)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            // The only task is kept even when asked to remove it, so the guide keeps at least one
            // task.
            if (task == null || Data.Tasks.Count <= 1)
            {
                return false;
            }
            // Iterates a copy of the steps; the steps' states and comments are cleared first, then
            // the task goes with its steps in one removal.
            foreach (var step in task.Steps.ToArray())
            {
                foreach (var objectData in AllObjectData())
                {
                    objectData.States.RemoveAll(s => s.StepId == step.StepID);
                }
                Data.Comments.RemoveAll(c => c.StepId == step.StepID);
            }
            Data.Tasks.Remove(task);
            return true;
        }

        /// <summary>
        /// Moves a step to another place within its task.
        /// </summary>
        public void MoveStep(Guid stepId, int newIndex)
        {
            var task = FindTaskOfStep(stepId);
            if (task == null) return;
            var step = FindStep(stepId);
            // Moving only reorders within the step's own task; object states refer to the step by
            // id, so they keep belonging to it.
            task.Steps.Remove(step);
            // After Remove the task is one step shorter, so the clamp uses that length: in a
            // 3-step task, newIndex 5 becomes 2, the last place.
            task.Steps.Insert(Mathf.Clamp(newIndex, 0, task.Steps.Count), step);
        }

        public void MoveTask(Guid taskId, int newIndex)
        {
            var task = Data.Tasks.Find(t => t.TaskID == taskId);
            if (task == null) return;
            Data.Tasks.Remove(task);
            // Clamped against the list without the task, so a large index moves the task to the
            // end.
            Data.Tasks.Insert(Mathf.Clamp(newIndex, 0, Data.Tasks.Count), task);
        }

        public Vector3 GetTetherPosition(Guid stepId)
        {
            var step = FindStep(stepId);
            // An id that matches no step gives Vector3.zero, the same value SetTetherPosition
            // takes as no tether.
            return step == null ? Vector3.zero : GuidesHelpers.GetV3(step.TetherPosition);
        }

        /// <summary>
        /// Vector3.zero removes the step's tether.
        /// </summary>
        public void SetTetherPosition(Guid stepId, Vector3 position)
        {
            var step = FindStep(stepId);
            if (step != null)
            {
                // Vector3.zero is written as an empty string, so a tether exactly at the world
                // origin cannot be stored.
                step.TetherPosition = position == Vector3.zero ? string.Empty : GuidesHelpers.GetString(position);
            }
        }

        #endregion

        #region Models

        public CADFile GetModelCAD(int modelsIndex)
        {
            // Out-of-range indexes, and models whose lookup failed in FindModelFiles, give null.
            return modelsIndex >= 0 && modelsIndex < Data.Models.Count ? Data.Models[modelsIndex].CADFile : null;
        }

        public void SetSprite(ModelXML model, Sprite sprite)
        {
            // A sprite set here takes precedence over the CAD file's image in GetSprite.
            model.Sprite = sprite;
        }

        /// <summary>
        /// The media item has a file on the server and it has been fetched into the cache.
        /// </summary>
        public bool MediaExistsOnServer(int mediaIndex)
        {
            // An index outside the media list gives false.
            return mediaIndex >= 0 && mediaIndex < Data.Media.Count && !string.IsNullOrEmpty(Data.Media[mediaIndex].CachedFile);
        }

        public Guid GetMediaIdFromMediaItem(GuidesMediaItem mediaItem)
        {
            // Guid.Empty for an item never paired, or for one whose pairing holds no media entry.
            return _pairings.TryGetValue(mediaItem, out var pairing) && pairing.Media != null ? pairing.Media.Id : Guid.Empty;
        }

        public MediaXML GetMedia(GuidesMediaItem mediaItem)
        {
            return _pairings.TryGetValue(mediaItem, out var pairing) ? pairing.Media : null;
        }

        #endregion

        #region Pairing objects with data

        /// <summary>
        /// Pairs an object read from the guide with its data: a component, assembly or animated
        /// model with model listIndex and instance instanceIndex, a group of its assembly with group
        /// instanceIndex, a media item with media listIndex and instance instanceIndex, a point
        /// cloud with point cloud instanceIndex.
        /// </summary>
        public void PairWithData(GuidesObject guidesObject, int listIndex, int instanceIndex)
        {
            // The pairing is built before the switch and stored only after it, so an object whose
            // type falls to the default case stays unpaired.
            var pairing = new Pairing();
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    // List indexers throw ArgumentOutOfRangeException on a bad index, so both
                    // indexes must come from the data this manager holds.
                    pairing.Model = Data.Models[listIndex];
                    pairing.Data = pairing.Model.Components[instanceIndex];
                    break;
                case GuideObjectType.Assembly:
                    pairing.Model = Data.Models[listIndex];
                    pairing.Data = pairing.Model.Assemblies[instanceIndex];
                    break;
                case GuideObjectType.AnimatedModel:
                    pairing.Model = Data.Models[listIndex];
                    pairing.Data = pairing.Model.AnimatedModels[instanceIndex];
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    // The group's assembly must already be paired, as
                    // GuideAssembly.InitialiseFromData pairs itself before it creates its groups;
                    // otherwise pairing.Assembly is null when its Groups are read below.
                    var assembly = guidesObject.AsGroup.ParentAssembly;
                    pairing.Assembly = GetData(assembly) as AssemblyXML;
                    // The model comes through the assembly's pairing, so GetSprite gives a group
                    // its model's thumbnail.
                    pairing.Model = GetPairing(assembly)?.Model;
                    // instanceIndex is the group's place in the assembly's Groups list, the loop
                    // index GuideAssembly.InitialiseFromData passes in.
                    pairing.Data = pairing.Assembly.Groups[instanceIndex];
                    break;
                case GuideObjectType.MediaItem:
                    pairing.Media = Data.Media[listIndex];
                    pairing.Data = pairing.Media.Instances[instanceIndex];
                    break;
                case GuideObjectType.PointCloud:
                    // Point clouds have no list index; instanceIndex indexes the guide's point
                    // cloud list directly.
                    pairing.Data = Data.PointClouds[instanceIndex];
                    break;
                default:
                    Debug.LogErrorFormat("{0} objects are not paired by index.", guidesObject.ObjectType);
                    return;
            }
            // Assigning by key replaces any earlier pairing of the same object.
            _pairings[guidesObject] = pairing;
        }

        /// <summary>
        /// Pairs a detached assembly node with the data of its node reference in its assembly.
        /// </summary>
        public void PairWithData(GuideAssemblyNode node)
        {
            // The parent assembly's pairing supplies both the node list searched here and the
            // model copied into the node's pairing.
            var assemblyPairing = GetPairing(node.ParentAssembly);
            var assemblyData = assemblyPairing?.Data as AssemblyXML;
            // Nodes are matched by reference string; if the assembly is not paired, assemblyData
            // is null and the node falls through to the error below.
            var nodeData = assemblyData?.Nodes.Find(n => n.NodeRef == node.CADNode.NodeRefString);
            if (nodeData == null)
            {
                Debug.LogErrorFormat("No guide data for node {0}.", node.CADNode.NodeRefString);
                return;
            }
            _pairings[node] = new Pairing { Data = nodeData, Assembly = assemblyData, Model = assemblyPairing.Model };
        }

        public void PairWithShapeData(GuideShape shape, string shapeName, int instanceIndex)
        {
            // The shape type entry is found by name and must exist before an instance is paired
            // with it.
            var shapeData = Data.Shapes.Find(s => s.Name == shapeName);
            _pairings[shape] = new Pairing { Shape = shapeData, Data = shapeData.ShapeInstances[instanceIndex] };
        }

        public void PairWithToolData(ToolActivator activator, ActivatorType type, int instanceIndex)
        {
            // Tool entries are keyed by the activator type's name, the same name
            // CreateNewToolActivatorData writes.
            var toolData = Data.Tools.Find(t => t.Name == type.ToString());
            _pairings[activator] = new Pairing { Tool = toolData, Data = toolData.Instances[instanceIndex] };
        }

        /// <summary>
        /// Pairs a point cloud read from the guide with the first data of its file not yet paired.
        /// </summary>
        public void PairWithPointCloudData(PointCloudObject pointCloud, Guid pointCloudId)
        {
            // Several entries can share one point cloud id; each call takes the first one no
            // object holds yet, so point clouds paired in data order get the entries in that
            // order.
            foreach (var data in Data.PointClouds)
            {
                if (data.Id == pointCloudId && !IsDataPaired(data))
                {
                    _pairings[pointCloud] = new Pairing { Data = data };
                    return;
                }
            }
            // Reached when no entry has this id or every such entry is already paired; the point
            // cloud then stays unpaired.
            Debug.LogErrorFormat("No guide data for point cloud {0}.", pointCloudId);
        }

        public bool IsPaired(GuidesObject guidesObject)
        {
            // Null gives false rather than reaching the dictionary lookup.
            return guidesObject != null && _pairings.ContainsKey(guidesObject);
        }

        #endregion

        #region New object data

        public void CreateNewComponentData(GuidesComponent component, int modelsIndex)
        {
            // modelsIndex must be valid for the models list.
            var model = Data.Models[modelsIndex];
            // NewObjectData fills one state per step, hidden on steps before the current one,
            // before the entry joins the model.
            var data = NewObjectData(new ComponentXML { Name = model.Name });
            model.Components.Add(data);
            _pairings[component] = new Pairing { Data = data, Model = model };
        }

        public void CreateNewAssemblyData(GuideAssembly assembly, int modelsIndex)
        {
            var model = Data.Models[modelsIndex];
            var data = NewObjectData(new AssemblyXML { Name = model.Name });
            model.Assemblies.Add(data);
            _pairings[assembly] = new Pairing { Data = data, Model = model };
        }

        public void CreateNewAnimatedModelData(AnimatedModel animatedModel, int modelsIndex)
        {
            var model = Data.Models[modelsIndex];
            var data = NewObjectData(new AnimatedModelXML { Name = model.Name });
            model.AnimatedModels.Add(data);
            _pairings[animatedModel] = new Pairing { Data = data, Model = model };
        }

        /// <summary>
        /// Data of a node newly detached from its assembly: its CAD pose relative to its CAD
        /// parent, and a disassembled state at its current pose on every step.
        /// </summary>
        public void CreateNewAssemblyNodeData(GuideAssemblyNode node)
        {
            // The assembly must be paired first; GuideAssembly creates or pairs its own data
            // before it detaches any node.
            var assemblyPairing = GetPairing(node.ParentAssembly);
            var assemblyData = (AssemblyXML)assemblyPairing.Data;
            var transform = node.ActiveTransform;
            // The local pose is the transform's pose relative to its parent at the moment of
            // detaching; GetAssembledLocalPosition and GetAssembledLocalRotation hand it back
            // later as the node's assembled pose.
            var data = NewObjectData(new AssemblyNodeXML
            {
                Name = node.CADNode.CADName,
                NodeRef = node.CADNode.NodeRefString,
                CADLocalPosition = GuidesHelpers.GetString(transform.localPosition),
                CADLocalRotation = GuidesHelpers.GetString(transform.localEulerAngles)
            }, true);
            // Visible on every step, but marked as taken apart and held at its current world pose
            // on each of them.
            foreach (var state in data.States)
            {
                state.Assembled = false;
                state.Position = GuidesHelpers.GetString(transform.position);
                state.Rotation = GuidesHelpers.GetString(transform.eulerAngles);
            }
            // Any older entry for the same node reference is dropped first, so an assembly holds
            // one entry per node.
            assemblyData.Nodes.RemoveAll(n => n.NodeRef == data.NodeRef);
            assemblyData.Nodes.Add(data);
            _pairings[node] = new Pairing { Data = data, Assembly = assemblyData, Model = assemblyPairing.Model };
        }

        public void CreateNewGroupData(AssemblyNodeGroup group)
        {
            var assemblyPairing = GetPairing(group.ParentAssembly);
            var assemblyData = (AssemblyXML)assemblyPairing.Data;
            // Groups are visible on every step, like detached nodes.
            var data = NewObjectData(new GroupXML { Name = group.Name }, true);
            assemblyData.Groups.Add(data);
            _pairings[group] = new Pairing { Data = data, Assembly = assemblyData, Model = assemblyPairing.Model };
        }

        public void CreateNewShapeData(GuideShape shapeObject, Shape shapeClass)
        {
            // The shape type entry is made on first use, with the shape's sprite as thumbnail;
            // later instances of the same name share it.
            var shapeData = Data.Shapes.Find(s => s.Name == shapeClass.Name);
            if (shapeData == null)
            {
                shapeData = new ShapeXML { Name = shapeClass.Name, Type = shapeClass.Type };
                shapeData.SetThumbnail(shapeClass.Sprite);
                Data.Shapes.Add(shapeData);
            }
            var data = NewObjectData(new ShapeInstanceXML { Name = shapeClass.Name });
            shapeData.ShapeInstances.Add(data);
            _pairings[shapeObject] = new Pairing { Data = data, Shape = shapeData };
        }

        public void CreateNewToolActivatorData(ToolActivator activator, ActivatorType type)
        {
            // The tool entry is made on first use of an activator type; later activators of that
            // type add instances to it.
            var toolData = Data.Tools.Find(t => t.Name == type.ToString());
            if (toolData == null)
            {
                toolData = new ToolXML { Name = type.ToString() };
                Data.Tools.Add(toolData);
            }
            var data = NewObjectData(new ToolInstanceXML { Name = type.ToString() });
            toolData.Instances.Add(data);
            _pairings[activator] = new Pairing { Data = data, Tool = toolData };
        }

        public void CreateNewPointCloudData(PointCloudObject pointCloud, string pointCloudName, Guid pointCloudId, uint readOneLineInEvery)
        {
            // Point clouds are entries of the guide's own list with no parent entry, so their
            // pairing holds only Data.
            var data = NewObjectData(new PointCloudXML { Name = pointCloudName, Id = pointCloudId, ReadOneLineInEvery = readOneLineInEvery });
            Data.PointClouds.Add(data);
            _pairings[pointCloud] = new Pairing { Data = data };
        }

        public void CreateNewMediaItemData(GuidesMediaItem mediaItem, int mediaIndex)
        {
            var media = Data.Media[mediaIndex];
            var data = NewObjectData(new MediaInstanceXML { Name = media.Name });
            media.Instances.Add(data);
            _pairings[mediaItem] = new Pairing { Data = data, Media = media };
        }

        /// <summary>
        /// Removes an object's data from the guide and unpairs it.
        /// </summary>
        public void RemoveFromData(GuidesObject guidesObject)
        {
            // Unpaired objects, and objects already removed, are left alone.
            var pairing = GetPairing(guidesObject);
            if (pairing == null)
            {
                return;
            }

            // The entry's type picks the list it is removed from; removing an AssemblyXML also
            // takes its node and group entries out of the guide, since they live inside it.
            switch (pairing.Data)
            {
                case ComponentXML component: pairing.Model.Components.Remove(component); break;
                case AssemblyXML assembly: pairing.Model.Assemblies.Remove(assembly); break;
                case AnimatedModelXML animated: pairing.Model.AnimatedModels.Remove(animated); break;
                case AssemblyNodeXML node: pairing.Assembly.Nodes.Remove(node); break;
                case GroupXML group: pairing.Assembly.Groups.Remove(group); break;
                case ShapeInstanceXML shape: pairing.Shape.ShapeInstances.Remove(shape); break;
                case ToolInstanceXML tool: pairing.Tool.Instances.Remove(tool); break;
                case MediaInstanceXML media: pairing.Media.Instances.Remove(media); break;
                case PointCloudXML pointCloud: Data.PointClouds.Remove(pointCloud); break;
            }
            // The pairing goes even when no case above matched the entry's type.
            _pairings.Remove(guidesObject);
        }

        #endregion

        #region Object data

        public string GetName(GuidesObject guidesObject)
        {
            // Falls back to the GameObject's name when the object has no data or its data has no
            // name.
            return GetData(guidesObject)?.Name ?? guidesObject.name;
        }

        public void SetName(GuidesObject guidesObject, string name)
        {
            var data = GetData(guidesObject);
            if (data != null) data.Name = name;
        }

        /// <summary>
        /// The thumbnail of the model the object comes from.
        /// </summary>
        public Sprite GetSprite(GuidesObject guidesObject)
        {
            var pairing = GetPairing(guidesObject);
            if (pairing == null) return null;
            // A sprite set with SetSprite wins over the CAD file's image; without either, as for a
            // model whose lookup failed, this gives null.
            if (pairing.Model != null) return pairing.Model.Sprite != null ? pairing.Model.Sprite : pairing.Model.CADFile?.ImageSprite;
            if (pairing.Shape != null) return pairing.Shape.Thumbnail;
            if (pairing.Media != null) return pairing.Media.Sprite;
            return null;
        }

        public bool IsLoadedInCADPosition(GuidesObject guidesObject)
        {
            // Only components and assemblies record this; any other object counts as not loaded in
            // its CAD position.
            switch (GetData(guidesObject))
            {
                case ComponentXML component: return component.LoadedInCADPosition;
                case AssemblyXML assembly: return assembly.LoadedInCADPosition;
                default: return false;
            }
        }

        /// <summary>
        /// Stores the pose a component or assembly had in the CAD when it was added, which marks it
        /// as loaded in its CAD position.
        /// </summary>
        public void SaveCADPositionValues(GuidesObject guidesObject, Vector3 position, Vector3 rotation)
        {
            // Other types are ignored. GuideAssembly.InitialiseAsNew calls this with the world
            // position and Euler angles the assembly was loaded at.
            switch (GetData(guidesObject))
            {
                case ComponentXML component:
                    component.LoadedInCADPosition = true;
                    component.CADPosition = GuidesHelpers.GetString(position);
                    component.CADRotation = GuidesHelpers.GetString(rotation);
                    break;
                case AssemblyXML assembly:
                    assembly.LoadedInCADPosition = true;
                    assembly.CADPosition = GuidesHelpers.GetString(position);
                    assembly.CADRotation = GuidesHelpers.GetString(rotation);
                    break;
            }
        }

        /// <summary>
        /// The CAD pose of an object: local to its CAD parent for an assembly node, in the world for
        /// a component or assembly.
        /// </summary>
        public Vector3 GetCADPosition(GuidesObject guidesObject)
        {
            switch (GetData(guidesObject))
            {
                // Node poses are local to the CAD parent, as CreateNewAssemblyNodeData stored
                // them; any type without a case gives Vector3.zero.
                case AssemblyNodeXML node: return GuidesHelpers.GetV3(node.CADLocalPosition);
                case ComponentXML component: return GuidesHelpers.GetV3(component.CADPosition);
                case AssemblyXML assembly: return GuidesHelpers.GetV3(assembly.CADPosition);
                default: return Vector3.zero;
            }
        }

        public Vector3 GetCADRotation(GuidesObject guidesObject)
        {
            switch (GetData(guidesObject))
            {
                case AssemblyNodeXML node: return GuidesHelpers.GetV3(node.CADLocalRotation);
                case ComponentXML component: return GuidesHelpers.GetV3(component.CADRotation);
                case AssemblyXML assembly: return GuidesHelpers.GetV3(assembly.CADRotation);
                default: return Vector3.zero;
            }
        }

        public Vector3 GetAssembledLocalPosition(GuideAssemblyNode node)
        {
            // A node's assembled pose is its CAD local pose; nothing else is stored for it.
            return GetCADPosition(node);
        }

        public Vector3 GetAssembledLocalRotation(GuideAssemblyNode node)
        {
            return GetCADRotation(node);
        }

        /// <summary>
        /// Writes the object's pose on a step, whether it must be selected, and, for the loaded
        /// step, its ghosts.
        /// </summary>
        public void SaveGuideObjectDataOnStep(GuidesObject guidesObject, Guid stepId, Vector3 position, Vector3 rotation)
        {
            // When the step has no state yet, GetState makes one from a neighbouring step first,
            // so the pose is written onto that.
            var state = GetState(guidesObject, stepId);
            // Unpaired objects and Guid.Empty steps write nothing.
            if (state == null) return;

            state.Position = GuidesHelpers.GetString(position);
            state.Rotation = GuidesHelpers.GetString(rotation);

            // Ghosts exist only for the loaded step, so only its ghosts are written.
            if (guidesObject is GhostParent ghostParent && StepTracker.Instance != null && stepId == StepTracker.Instance.CurrentStep)
            {
                // The ghost list is replaced, not appended to, so ghosts deleted on this step
                // leave the data too.
                state.Ghosts = new List<GhostXML>();
                foreach (var ghost in ghostParent.GhostsThisStep)
                {
                    // Destroyed ghosts and ghosts of another step are skipped.
                    if (ghost == null || ghost.StepId != stepId) continue;
                    state.Ghosts.Add(new GhostXML
                    {
                        Type = ghost.GhostType,
                        Position = GuidesHelpers.GetString(ghost.ActiveTransform.position),
                        Rotation = GuidesHelpers.GetString(ghost.ActiveTransform.eulerAngles),
                        SnapComment = ghost.SnapCommentText ?? string.Empty
                    });
                }
            }

            // Only selectable objects store the flag; others keep what their state already holds.
            if (guidesObject is IGuideSelectable selectable)
            {
                state.SelectionRequired = selectable.SelectionRequired;
            }
        }

        /// <summary>
        /// Saves every object paired with data on the current step.
        /// </summary>
        public void SaveAllObjectsOnCurrentStep()
        {
            // StepTracker.Instance must exist here.
            var stepId = StepTracker.Instance.CurrentStep;
            // Iterates a copy of the keys so changes to the pairings during saving do not disturb
            // the loop; the null test also skips Unity objects that were destroyed but are still
            // keys.
            foreach (var guidesObject in _pairings.Keys.ToArray())
            {
                if (guidesObject != null)
                {
                    guidesObject.SaveData(stepId);
                }
            }
        }

        public bool GetActiveState(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            // No data means visible. This getter, like every other one that calls GetState, adds a
            // state for the step when a paired object has none.
            return state == null || state.Active;
        }

        public void SetActiveState(GuidesObject guidesObject, Guid stepId, bool active)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null) state.Active = active;
        }

        /// <summary>
        /// Vector3.zero when the object has no pose on the step.
        /// </summary>
        public Vector3 GetPosition(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            return state == null ? Vector3.zero : GuidesHelpers.GetV3(state.Position);
        }

        /// <summary>
        /// Euler angles of the object on the step.
        /// </summary>
        public Vector3 GetRotation(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            return state == null ? Vector3.zero : GuidesHelpers.GetV3(state.Rotation);
        }

        public bool GetSelectionRequiredValue(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            // Unpaired objects, and unknown steps, need no selection.
            return state != null && state.SelectionRequired;
        }

        public void SetSelectionRequired(GuidesObject guidesObject, Guid stepId, bool required)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null) state.SelectionRequired = required;
        }

        /// <summary>
        /// An object without data counts as assembled.
        /// </summary>
        public bool GetAssembledState(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            return state == null || state.Assembled;
        }

        public void SetAssembledState(GuidesObject guidesObject, Guid stepId, bool assembled)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null) state.Assembled = assembled;
        }

        public void CopyAssembledStateToFutureSteps(GuidesObject guidesObject, bool assembled)
        {
            // Future steps exclude the current one, which keeps its own value;
            // StepTracker.Instance must exist.
            foreach (var stepId in GetFutureSteps(StepTracker.Instance.CurrentStep))
            {
                SetAssembledState(guidesObject, stepId, assembled);
            }
        }

        public void CopyAssembledStateToPreviousSteps(GuidesObject guidesObject, bool assembled)
        {
            // Previous steps exclude the current one.
            foreach (var stepId in GetPreviousSteps(StepTracker.Instance.CurrentStep))
            {
                SetAssembledState(guidesObject, stepId, assembled);
            }
        }

        public bool GetLinkAutomoversState(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            // Unpaired objects are not linked to automovers.
            return state != null && state.LinkAutomovers;
        }

        public void SetLinkAutomoversState(GuidesObject guidesObject, Guid stepId, bool link)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null) state.LinkAutomovers = link;
        }

        public bool LabelShouldBeShowing(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            // Unpaired objects show no label.
            return state != null && state.ShowLabel;
        }

        public void SetLabelShowing(GuidesObject guidesObject, Guid stepId, bool show)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null) state.ShowLabel = show;
        }

        /// <summary>
        /// The first step, in guide order, on which the node is visible; Guid.Empty if none.
        /// </summary>
        public Guid GetFirstActiveStepOfAssemblyNode(GuideAssemblyNode node)
        {
            // Checked first because GetActiveState treats an object with no data as visible, which
            // would make the first step the answer.
            if (node == null || GetData(node) == null)
            {
                return Guid.Empty;
            }
            // Walks steps in guide order; GetActiveState may add states on the way for steps the
            // node has none for.
            foreach (var stepId in Steps)
            {
                if (GetActiveState(node, stepId))
                {
                    return stepId;
                }
            }
            return Guid.Empty;
        }

        public int GetNumberOfGhosts(GuidesObject guidesObject, Guid stepId)
        {
            var state = GetState(guidesObject, stepId);
            return state == null ? 0 : state.Ghosts.Count;
        }

        /// <summary>
        /// Gives a ghost created for a step the type, pose and comment stored for it.
        /// </summary>
        public void SendGhostData(GuidesObject guidesObject, GuidesGhost ghost, Guid stepId, int ghostIndex)
        {
            var state = GetState(guidesObject, stepId);
            // An index outside the stored list leaves the ghost as it is.
            if (state == null || ghostIndex < 0 || ghostIndex >= state.Ghosts.Count)
            {
                return;
            }
            var ghostData = state.Ghosts[ghostIndex];
            ghost.SetFromData(ghostData.Type, GuidesHelpers.GetV3(ghostData.Position), GuidesHelpers.GetV3(ghostData.Rotation), ghostData.SnapComment);
        }

        /// <summary>
        /// Adds a ghost to the object's data on a step that is not loaded.
        /// </summary>
        public void AddGhostOnStep(GuidesObject guidesObject, Guid stepId, GhostType type, Vector3 position, Vector3 rotation)
        {
            var state = GetState(guidesObject, stepId);
            if (state != null)
            {
                // No snap comment is stored for a ghost added this way.
                state.Ghosts.Add(new GhostXML { Type = type, Position = GuidesHelpers.GetString(position), Rotation = GuidesHelpers.GetString(rotation) });
            }
        }

        public TransformConstraints GetConstraints(GuidesObject guidesObject)
        {
            ConstraintsXML data = null;
            // Only components and assembly nodes carry constraints; other objects give null.
            switch (GetData(guidesObject))
            {
                case ComponentXML component: data = component.Constraints; break;
                case AssemblyNodeXML node: data = node.Constraints; break;
            }
            if (data == null)
            {
                return null;
            }

            // The parent anchors the local original pose; an object without an active transform
            // passes none.
            var parent = guidesObject.ActiveTransform != null ? guidesObject.ActiveTransform.parent : null;
            var constraints = new TransformConstraints(GuidesHelpers.GetV3(data.OriginalPosition), GuidesHelpers.GetQuaternion(data.OriginalRotation),
                parent, GuidesHelpers.GetV3(data.LocalOriginalPosition), GuidesHelpers.GetQuaternion(data.LocalOriginalRotation));

            // Each lock string holds three bools for X, Y and Z, as SetConstraints writes them;
            // entries absent from the string stay false.
            var moveLocks = ParseBools(data.ManipulationLocks);
            var rotationLocks = ParseBools(data.RotationLocks);
            constraints.LockManipulation(moveLocks[0], moveLocks[1], moveLocks[2]);
            constraints.LockRotation(rotationLocks[0], rotationLocks[1], rotationLocks[2]);
            // Each limit string is "min max": "-45 90" gives x = -45 and y = 90, so that axis is
            // limited to -45..90; a string without exactly two values gives 0..360.
            var x = ParseRange(data.LimitsX);
            var y = ParseRange(data.LimitsY);
            var z = ParseRange(data.LimitsZ);
            constraints.SetXAxisMinLimit(x.x);
            constraints.SetXAxisMaxLimit(x.y);
            constraints.SetYAxisMinLimit(y.x);
            constraints.SetYAxisMaxLimit(y.y);
            constraints.SetZAxisMinLimit(z.x);
            constraints.SetZAxisMaxLimit(z.y);
            // The pivot is set only when the stored name parses and differs from the pivot the new
            // constraints start with.
            ApplyPivot(constraints.PivotType, data.Pivot, constraints.SetPivotType);
            return constraints;
        }

        /// <summary>
        /// Stores an object's transform constraints; null removes them.
        /// </summary>
        public void SetConstraints(GuidesObject guidesObject, TransformConstraints constraints)
        {
            ConstraintsXML data = null;
            if (constraints != null)
            {
                // Bools are written by bool.ToString, as in "True False False", and limits in
                // invariant culture, so a decimal point is written whatever the device locale;
                // GetConstraints reads both back.
                data = new ConstraintsXML
                {
                    ManipulationLocks = $"{constraints.LockManipulationInX} {constraints.LockManipulationInY} {constraints.LockManipulationInZ}",
                    RotationLocks = $"{constraints.LockRotationInX} {constraints.LockRotationInY} {constraints.LockRotationInZ}",
                    LimitsX = constraints.LocalMinXRotation.ToString(CultureInfo.InvariantCulture) + " " + constraints.LocalMaxXRotation.ToString(CultureInfo.InvariantCulture),
                    LimitsY = constraints.LocalMinYRotation.ToString(CultureInfo.InvariantCulture) + " " + constraints.LocalMaxYRotation.ToString(CultureInfo.InvariantCulture),
                    LimitsZ = constraints.LocalMinZRotation.ToString(CultureInfo.InvariantCulture) + " " + constraints.LocalMaxZRotation.ToString(CultureInfo.InvariantCulture),
                    Pivot = constraints.PivotType.ToString(),
                    OriginalPosition = GuidesHelpers.GetString(constraints.OriginalPosition),
                    OriginalRotation = GuidesHelpers.GetString(constraints.OriginalRotation),
                    LocalOriginalPosition = GuidesHelpers.GetString(constraints.LocalOriginalPosition),
                    LocalOriginalRotation = GuidesHelpers.GetString(constraints.LocalOriginalRotation)
                };
            }

            // Objects other than components and nodes keep no constraints, so for them this does
            // nothing.
            switch (GetData(guidesObject))
            {
                case ComponentXML component: component.Constraints = data; break;
                case AssemblyNodeXML node: node.Constraints = data; break;
            }
        }

        #endregion

        #region Groups

        public List<GroupXML> GetNodeGroups(GuideAssembly assembly)
        {
            // Returns the assembly's own list, so changes to it change the guide; an unpaired
            // assembly gets a new empty list.
            return (GetData(assembly) as AssemblyXML)?.Groups ?? new List<GroupXML>();
        }

        public List<AssemblyNodeXML> GetAssemblyNodes(GuideAssembly assembly)
        {
            // The live node list; GuideAssembly.InitialiseFromData copies it before sorting so the
            // stored order stays as it is.
            return (GetData(assembly) as AssemblyXML)?.Nodes ?? new List<AssemblyNodeXML>();
        }

        public void AddNodeToGroup(GuideAssemblyNode node, AssemblyNodeGroup group)
        {
            // Groups store node reference strings, each at most once: adding a node twice stores
            // it once.
            if (GetData(group) is GroupXML data && !data.Nodes.Contains(node.CADNode.NodeRefString))
            {
                data.Nodes.Add(node.CADNode.NodeRefString);
            }
        }

        public void RemoveNodeFromGroup(GuideAssemblyNode node, AssemblyNodeGroup group)
        {
            if (GetData(group) is GroupXML data)
            {
                // Removing a node that is not in the group changes nothing.
                data.Nodes.Remove(node.CADNode.NodeRefString);
            }
        }

        #endregion

        #region Shapes, tools, animated models

        public ShapeInstanceXML GetShapeData(GuideShape shape)
        {
            return GetData(shape) as ShapeInstanceXML;
        }

        public bool GetHideScenerySettingForAnimations(AnimatedModel animatedModel)
        {
            // Unpaired or non-animated objects read as not hiding scenery.
            return GetData(animatedModel) is AnimatedModelXML data && data.HideScenery;
        }

        public void SetHideScenerySettingForAnimations(AnimatedModel animatedModel, bool hide)
        {
            if (GetData(animatedModel) is AnimatedModelXML data)
            {
                data.HideScenery = hide;
            }
        }

        #endregion

        #region Comments

        /// <summary>
        /// Adds a comment by the signed in user on a step.
        /// </summary>
        public Guid AddComment(Guid stepId, GuideCommentType type, string text, byte[] picture)
        {
            // The author is the signed in user name, or empty without a web client; the date is
            // the device's local time.
            var comment = new CommentXML
            {
                CommentId = Guid.NewGuid(),
                StepId = stepId,
                Author = WebClientManager.Instance != null ? WebClientManager.Instance.UserName : string.Empty,
                Date = DateTime.Now,
                Type = type,
                Text = text ?? string.Empty,
                Picture = picture
            };
            Data.Comments.Add(comment);
            return comment.CommentId;
        }

        public void DeleteComment(Guid commentId)
        {
            // Removes every comment with the id; an unknown id removes nothing.
            Data.Comments.RemoveAll(c => c.CommentId == commentId);
        }

        /// <summary>
        /// Each getter returns a default for an unknown comment id: None, an empty string,
        /// Guid.Empty, DateTime.MinValue or null.
        /// </summary>
        public GuideCommentType GetCommentType(Guid commentId) => FindComment(commentId)?.Type ?? GuideCommentType.None;
        public string GetCommentText(Guid commentId) => FindComment(commentId)?.Text ?? string.Empty;
        public Guid GetCommentStepId(Guid commentId) => FindComment(commentId)?.StepId ?? Guid.Empty;
        public string GetCommentAuthor(Guid commentId) => FindComment(commentId)?.Author ?? string.Empty;
        public DateTime GetCommentDate(Guid commentId) => FindComment(commentId)?.Date ?? DateTime.MinValue;
        public byte[] GetCommentPicture(Guid commentId) => FindComment(commentId)?.Picture;

        #endregion

        #region Private

        private CommentXML FindComment(Guid commentId) => Data.Comments.Find(c => c.CommentId == commentId);

        /// <summary>
        /// Linear search through every task's steps; FindStep runs it and then searches the found
        /// task once more.
        /// </summary>
        private TaskXML FindTaskOfStep(Guid stepId) => Data.Tasks.Find(t => t.Steps.Exists(s => s.StepID == stepId));

        private StepXML FindStep(Guid stepId) => FindTaskOfStep(stepId)?.Steps.Find(s => s.StepID == stepId);

        private Pairing GetPairing(GuidesObject guidesObject)
        {
            // Null gives null here, since a dictionary lookup with a null key throws.
            return guidesObject != null && _pairings.TryGetValue(guidesObject, out var pairing) ? pairing : null;
        }

        private bool IsDataPaired(GuideObjectXML data)
        {
            // Scans every pairing, comparing each pairing's data with the given entry.
            foreach (var pairing in _pairings.Values)
            {
                if (pairing.Data == data) return true;
            }
            return false;
        }

        private GuideObjectXML GetData(GuidesObject guidesObject)
        {
            return GetPairing(guidesObject)?.Data;
        }

        /// <summary>
        /// The object's state on a step. A step it has no state for yet gets a copy of the state
        /// of the nearest earlier step, or of the current step when there is none earlier.
        /// </summary>
        private StepStateXML GetState(GuidesObject guidesObject, Guid stepId)
        {
            var data = GetData(guidesObject);
            // Null here makes every getter return its default and every setter do nothing.
            if (data == null || stepId == Guid.Empty)
            {
                return null;
            }

            var state = data.States.Find(s => s.StepId == stepId);
            if (state != null)
            {
                return state;
            }

            // A new state is made with CopyTo from the nearest earlier step that has one,
            // searching backwards; failing that, from the nearest later step, searching forwards;
            // failing both, a blank state is made.
            StepStateXML template = null;
            var previous = GetPreviousSteps(stepId);
            for (int i = previous.Count - 1; i >= 0 && template == null; i--)
            {
                // Example: with states on A and C and step B asked for, the earlier steps are [A],
                // so the new state comes from A.
                template = data.States.Find(s => s.StepId == previous[i]);
            }
            if (template == null)
            {
                // Example: asking for A with a state only on C finds nothing earlier, so B and
                // then C are tried and the state comes from C.
                foreach (var future in GetFutureSteps(stepId))
                {
                    template = data.States.Find(s => s.StepId == future);
                    if (template != null) break;
                }
            }

            // A step id the guide does not list has no earlier or later steps, so it gets a blank
            // state, which is still added to the data.
            state = template != null ? template.CopyTo(stepId) : new StepStateXML { StepId = stepId };
            data.States.Add(state);
            return state;
        }

        /// <summary>
        /// A new object is hidden on the steps before the current one and visible from it on. Parts
        /// of an assembly (detached nodes, groups) were there all along, so they start visible on
        /// every step.
        /// </summary>
        private T NewObjectData<T>(T data, bool visibleOnEarlierSteps = false) where T : GuideObjectXML
        {
            // Without a step tracker every step counts as visible.
            var current = StepTracker.Instance != null ? StepTracker.Instance.CurrentStep : Guid.Empty;
            foreach (var stepId in Steps)
            {
                // Example with steps [A, B, C] and current step B: B is after A, so A is hidden; B
                // and C are visible. With visibleOnEarlierSteps all three are visible.
                bool active = visibleOnEarlierSteps || current == Guid.Empty || !StepIsAfter(current, stepId);
                data.States.Add(new StepStateXML { StepId = stepId, Active = active });
            }
            return data;
        }

        /// <summary>
        /// Yields lazily in model, shape, tool, media and point cloud order; it only walks the
        /// containers, so callers may change an entry's States while iterating, but must not add or
        /// remove entries.
        /// </summary>
        private IEnumerable<GuideObjectXML> AllObjectData()
        {
            foreach (var model in Data.Models)
            {
                foreach (var component in model.Components) yield return component;
                foreach (var animated in model.AnimatedModels) yield return animated;
                foreach (var assembly in model.Assemblies)
                {
                    yield return assembly;
                    foreach (var node in assembly.Nodes) yield return node;
                    foreach (var group in assembly.Groups) yield return group;
                }
            }
            foreach (var shape in Data.Shapes) foreach (var instance in shape.ShapeInstances) yield return instance;
            foreach (var tool in Data.Tools) foreach (var instance in tool.Instances) yield return instance;
            foreach (var media in Data.Media) foreach (var instance in media.Instances) yield return instance;
            foreach (var pointCloud in Data.PointClouds) yield return pointCloud;
        }

        /// <summary>
        /// Sets the pivot named in the data, when it names one of the pivot types.
        /// </summary>
        private static void ApplyPivot<TPivot>(TPivot currentPivot, string pivotName, Action<TPivot> setPivot) where TPivot : struct, Enum
        {
            // Enum.TryParse is case-sensitive here, matching the ToString names SetConstraints
            // writes.
            if (!string.IsNullOrEmpty(pivotName) && Enum.TryParse(pivotName, out TPivot pivot) && !pivot.Equals(currentPivot))
            {
                setPivot(pivot);
            }
        }

        private static bool[] ParseBools(string value)
        {
            var result = new bool[3];
            // Spaces and commas both separate values, and empty entries are dropped, so "True,
            // False" reads as two values.
            var parts = (value ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < result.Length && i < parts.Length; i++)
            {
                result[i] = GuidesHelpers.GetBool(parts[i]);
            }
            return result;
        }

        private static Vector2 ParseRange(string value)
        {
            var parts = (value ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // 0..360 is the default when the string does not hold exactly two values.
            return parts.Length == 2 ? new Vector2(GuidesHelpers.GetFloat(parts[0]), GuidesHelpers.GetFloat(parts[1])) : new Vector2(0, 360);
        }

        /// <summary>
        /// Looks every model of the guide up on the web service (with its thumbnail), so the
        /// models manager can load it; a model the service does not list keeps no CAD file.
        /// </summary>
        private void FindModelFiles()
        {
            // Without a file cache manager no model gets a CAD file, and GetModelCAD gives null
            // for every model.
            if (!Managers.Has<FileCacheManager>())
            {
                return;
            }
            var cacheManager = Managers.Get<FileCacheManager>();
            foreach (var model in Data.Models)
            {
                try
                {
                    var modelId = model.Id;
                    // Task.Run moves the lookup to the thread pool and Result waits for it, so a
                    // failure surfaces here as an AggregateException; the id is read into a local
                    // so the lambda does not read the model.
                    model.CADFile = Task.Run(() => cacheManager.GetModelAsync(modelId, true)).Result;
                }
                catch (Exception ex)
                {
                    // A failed model is logged and left without a CAD file, and the loop goes on
                    // with the next model.
                    Debug.LogWarningFormat("Guide model {0} ({1}) could not be found: {2}", model.Name, model.Id, ex.Message);
                    model.CADFile = null;
                }
            }
        }

        #endregion
    }
}
