/*
 * Tests the clipping values that the section plane and the section box publish as global shader
 * keywords and vectors. The plane test moves and rotates a plane transform and checks each
 * published point and normal. It then disables the updater and checks that the keyword is turned
 * off. The box test places six side transforms in pairs and derives the clip scale and centre from
 * them. A sectioning manager then swaps the model's lit materials for sectioning ones and restores
 * the originals when sectioning ends.
 */
using System;
using Solrelia.ModelManipulation;
using Solrelia.Sectioning;
using UnityEngine;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// Sectioning: the section plane and the section box hand the model's shaders their clipping through
    /// global keywords and values; the parts inside the box take sectioning materials while it is on.
    /// </summary>
    public class SectioningTests : EngineTest
    {
        /// <summary>
        /// Global shader vectors are read back as `Vector4`; the w component is dropped so the
        /// result can be compared with a `Vector3`.
        /// </summary>
        static Vector3 V3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        [Fact]
        public void TheSectionPlane_ClipsAtItsPositionAndFacing_FollowsItWhenMoved_AndStopsWhenOff()
        {
            var updater = Make<SectionUpdater>("Section Plane");
            // The field is non-public and its enum type is taken from the field itself, so the
            // value "Plane" is parsed into that type rather than named directly.
            var typeField = typeof(SectionUpdater).GetField("SectionerType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            typeField.SetValue(updater, Enum.Parse(typeField.FieldType, "Plane"));
            var plane = new GameObject("Plane").transform;
            plane.position = new Vector3(0, 1, 2);
            SetField(updater, "plane", plane);
            updater.gameObject.SetActive(true);
            FrameLoop.Step();

            Assert.True(Shader.IsKeywordEnabled("CLIP_PLANE"));
            Assert.Equal(new Vector3(0, 1, 2), V3(Shader.GetGlobalVector("_SectionPoint")));
            // With no rotation the plane faces +z, and the expected normal is (0, 0, -1), the
            // negated forward.
            Assert.Equal(Vector3.back, V3(Shader.GetGlobalVector("_SectionPlane")));

            plane.position = new Vector3(0.5f, 1, 2);
            // A 90° turn about y points the forward at +x, so the negated normal is expected at
            // (-1, 0, 0). The 1e-5 tolerance absorbs rounding in the rotation.
            plane.rotation = Quaternion.Euler(0, 90, 0);
            FrameLoop.Step();
            Assert.Equal(new Vector3(0.5f, 1, 2), V3(Shader.GetGlobalVector("_SectionPoint")));
            Assert.True((V3(Shader.GetGlobalVector("_SectionPlane")) - Vector3.left).magnitude < 1e-5f);

            updater.gameObject.SetActive(false);
            // No frame is stepped: disabling the object turns the keyword off at once.
            Assert.False(Shader.IsKeywordEnabled("CLIP_PLANE"));
        }

        [Fact]
        public void TheSectionBox_ClipsToItsSides_AndThePartsInItTakeSectioningMaterialsUntilItEnds()
        {
            // The manipulation box's sectioning box with its six sides (x, z and y pairs, as the box pairs them).
            var box = Make<SectionBoxUpdater>("Section Box Updater");
            var sectioningBox = new GameObject("Sectioning Box").transform;
            sectioningBox.SetParent(box.transform, false);
            var sides = new Transform[6];
            var origins = new Transform[6];
            // The pairs sit at x ±1, z ±2 and y ±0.5. Their spans are 2, 4 and 1, giving the scale
            // (2, 1, 4), and their midpoints give the centre (0, 0, 0).
            var positions = new[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 2), new Vector3(0, 0, -2), new Vector3(0, 0.5f, 0), new Vector3(0, -0.5f, 0) };
            for (int i = 0; i < 6; i++)
            {
                sides[i] = new GameObject("Side " + i).transform;
                sides[i].SetParent(box.transform, false);
                sides[i].localPosition = positions[i];
                // The origins are the same transforms as the sides, so each side starts at its
                // origin.
                origins[i] = sides[i];
            }
            SetField(box, "_sectioningBox", sectioningBox);
            SetField(box, "_sectioningBoxSides", sides);
            SetField(box, "_sectioningBoxSideOrigins", origins);
            box.gameObject.SetActive(true);
            // `UpdateSectioning` is called directly, so the values below are checked without a
            // frame step.
            box.UpdateSectioning();

            Assert.True(Shader.IsKeywordEnabled("CLIP_BOX"));
            Assert.Equal(new Vector3(2, 1, 4), V3(Shader.GetGlobalVector("_SectionScale")));
            Assert.Equal(Vector3.zero, V3(Shader.GetGlobalVector("_SectionCentre")));
            Assert.Equal(new Vector3(2, 1, 4), sectioningBox.localScale);

            // The parts in the box: a lit part has a sectioning counterpart, an unlit one does not.
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            var lookup = ScriptableObject.CreateInstance<SectioningMaterialLookup>();
            lookup.OriginalShader = lit;
            lookup.ReplacementOpaqueMaterial = new Material(Shader.Find("Solrelia/Sectioning Lit")) { name = "Sectioning Opaque" };
            lookup.ReplacementTransparentMaterial = new Material(Shader.Find("Solrelia/Sectioning Lit Transparent")) { name = "Sectioning Transparent" };
            var sectioning = Make<SectioningManager>();
            SetField(sectioning, "_materialLookups", new[] { lookup });
            sectioning.gameObject.SetActive(true);
            var model = new GameObject("Model");
            var paint = new Material(lit) { name = "Blue paint", color = Color.blue };
            var glass = new Material(lit) { name = "Glass", color = new Color(1, 1, 1, 0.3f) };
            var label = new Material(Shader.Find("Unlit/Texture")) { name = "Label" };
            var housing = new GameObject("Housing").AddComponent<MeshRenderer>();
            housing.transform.SetParent(model.transform);
            housing.sharedMaterials = new[] { paint, glass, label };

            // Of the housing's three materials, the opaque paint takes the opaque replacement and
            // keeps its colour. The glass, with alpha 0.3, takes the transparent one. The unlit
            // label has no lookup entry, so it stays the same instance.
            sectioning.Initialise(new[] { model.transform });
            var sectioned = housing.sharedMaterials;
            Assert.True(sectioning.IsSectioningOn);
            Assert.Equal("Solrelia/Sectioning Lit", sectioned[0].shader.name);
            Assert.Equal("Solrelia/Sectioning Lit Transparent", sectioned[1].shader.name);
            Assert.Equal(Color.blue, sectioned[0].color);
            Assert.Same(label, sectioned[2]);

            sectioning.EndSectioning();
            // Ending sectioning is expected to restore the original instances in their original
            // order.
            Assert.Equal(new[] { paint, glass, label }, housing.sharedMaterials);
            Assert.False(sectioning.IsSectioningOn);
            box.gameObject.SetActive(false);
            Assert.False(Shader.IsKeywordEnabled("CLIP_BOX"));
        }
    }
}
