using UnityEngine;
using XR.QuadTree;
using Cell = XR.QuadTree.QuadTree;
using XR.Visibility;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// The quad tree's culling grid: which parts of a large model each cell shows as the user walks through it. The grid's
    /// cell prefab is a Resources asset that is not in the repository, so the cells are made here as the prefab
    /// holds them, and the trigger contacts that Unity's physics would report are sent to them as messages (the
    /// engine stand-in has no trigger contacts).
    /// </summary>
    public class QuadTreeTests : EngineTest
    {
        const int ModelLayer = 8, UserLayer = 9, SurroundsLayer = 10;

        static Cell MakeCell(float x, Transform root)
        {
            var go = new GameObject("QuadTree");
            go.SetActive(false);
            go.transform.SetParent(root, false);
            var collider = go.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            var cell = go.AddComponent<Cell>();
            SetField(cell, "_cadModelLayer", ModelLayer);
            SetField(cell, "_userLayer", UserLayer);
            SetField(cell, "_userSurroundsLayer", SurroundsLayer);
            SetField(cell, "_collider", collider);
            go.SetActive(true);
            cell.InitializeQuadTreeNew(x, 0, 0, 2, 4, 2, root);
            return cell;
        }

        static QuadTreeItem Part(Transform root, string name = "Part")
        {
            var go = new GameObject(name) { layer = ModelLayer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshCollider>();
            var item = go.AddComponent<QuadTreeItem>();
            item.SetRootParent(root);
            item.SetMeshRenderer(go.AddComponent<MeshRenderer>());
            return item;
        }

        static Collider User(int layer)
        {
            var go = new GameObject("User") { layer = layer };
            var sphere = go.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            return sphere;
        }

        static void Enter(Cell cell, Component other) => cell.gameObject.SendMessage("OnTriggerEnter", other.GetComponent<Collider>());
        static void Exit(Cell cell, Component other) => cell.gameObject.SendMessage("OnTriggerExit", other.GetComponent<Collider>());
        static bool Shown(QuadTreeItem part) => part.GetComponent<MeshRenderer>().enabled;

        [Fact]
        public void APartIsDrawnOnlyWhileTheUserIsInACellItOverlapsAndAlwaysOutsideTheGrid()
        {
            var model = new GameObject("Model").transform;
            var a = MakeCell(0, model);
            var b = MakeCell(2, model);
            // the cell is centred on x and z, its trigger sized to the cell, and switched on after the first frame
            Assert.Equal(new Vector3(1, 0, 1), a.transform.localPosition);
            Assert.Equal(new Vector3(2, 4, 2), a.GetComponent<BoxCollider>().size);
            Assert.False(a.GetComponent<BoxCollider>().enabled);
            FrameLoop.Step();
            Assert.True(a.GetComponent<BoxCollider>().enabled);

            var part = Part(model);
            var user = User(UserLayer);
            Enter(a, part);
            Enter(b, part);
            Assert.False(Shown(part));
            Assert.True(part.RendererDisabled);

            Enter(a, user);
            Assert.True(a.MeshRenderingActive);
            Assert.True(Shown(part));
            Exit(a, user);
            Assert.False(Shown(part));

            // in the neighbouring cell the part stays drawn after it has left the first
            Enter(b, user);
            Exit(a, part);
            Assert.True(Shown(part));
            Exit(b, user);
            Assert.False(Shown(part));

            // a part that has left every cell is outside the grid and always drawn
            Exit(b, part);
            Assert.True(Shown(part));
            Assert.Empty(part.GetCurrentQuadTreeParentCollection());
        }

        [Fact]
        public void TheGridIgnoresOtherModelsAndNeverShowsAPartTheUserHid()
        {
            var model = new GameObject("Model").transform;
            var cell = MakeCell(0, model);
            var other = Part(new GameObject("OtherModel").transform, "OtherPart");
            Enter(cell, other);
            Assert.True(Shown(other));
            Assert.Empty(other.GetCurrentQuadTreeParentCollection());

            var hidden = Part(model, "HiddenPart");
            Enter(cell, hidden);
            hidden.gameObject.AddComponent<HiddenItem>();
            var inner = User(UserLayer);
            Enter(cell, inner);
            Assert.False(Shown(hidden));

            // the outer sphere alone does not draw parts in full
            var part = Part(model);
            var surrounds = User(SurroundsLayer);
            Exit(cell, inner);
            Enter(cell, part);
            Enter(cell, surrounds);
            Assert.True(cell.BoxRenderingActive);
            Assert.False(cell.MeshRenderingActive);
            Assert.False(Shown(part));

            // switching a cell off forgets the user and its parts
            cell.SetColliderState(false);
            Assert.False(cell.BoxRenderingActive);
            cell.gameObject.SetActive(false);
            Assert.Empty(part.GetCurrentQuadTreeParentCollection());
            Assert.True(Shown(part));
        }
    }
}
