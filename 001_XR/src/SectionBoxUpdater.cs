/*
 * Places and sizes a box from six side handles and publishes its centre, axis directions and
 * extents as global shader values for box clipping. The CLIP_BOX keyword stays on while the
 * component is enabled. This class never calls UpdateSectioning itself, so the box only changes
 * when another component calls it.
 */
using UnityEngine;

public class SectionBoxUpdater : MonoBehaviour
{
	[SerializeField]
	private Transform _sectioningBox;

	[SerializeField]
	private Transform[] _sectioningBoxSides = new Transform[6];

	[SerializeField]
	private Transform[] _sectioningBoxSideOrigins = new Transform[6];
	#region Private Fields

	private Transform _manipulationBoxRoot;

	private const string SECTION_CENTRE = "_SectionCentre";

	private const string SECTION_DIR_X = "_SectionDirX";

	private const string SECTION_DIR_Y = "_SectionDirY";

	private const string SECTION_DIR_Z = "_SectionDirZ";

	private const string SECTION_SCALE = "_SectionScale";

	private bool _state;

	#endregion Private Fields

	#region Public Methods

	public void SetSectioningState(bool state)
	{
		_state = state;
	}

	public void SetManipulationBoxRoot(Transform manipulationBoxRoot)
	{
		_manipulationBoxRoot = manipulationBoxRoot;
	}

	public void UpdateSectioning()
	{
		// Sides 0/1 bound local x, sides 2/3 local z and sides 4/5 local y. Each centre coordinate
		// is the midpoint of its pair, e.g. sides at x = -1 and 3 give 1.
		float centerX = (_sectioningBoxSides[0].localPosition.x + _sectioningBoxSides[1].localPosition.x) / 2;
		float centerY = (_sectioningBoxSides[2].localPosition.z + _sectioningBoxSides[3].localPosition.z) / 2;
		float centerZ = (_sectioningBoxSides[4].localPosition.y + _sectioningBoxSides[5].localPosition.y) / 2;

		// The components are reordered so that y comes from pair 4/5 and z from pair 2/3.
		Vector3 newCenter = new Vector3(centerX, centerZ, centerY);

		_sectioningBox.localPosition = newCenter;

		Shader.SetGlobalVector(SECTION_CENTRE, _sectioningBox.position);

		Vector3 dirX = (_sectioningBoxSideOrigins[0].position - _sectioningBoxSideOrigins[1].position).normalized;
		var distanceX = Vector3.Distance(_sectioningBoxSides[0].position, _sectioningBoxSides[1].position);
		Shader.SetGlobalVector(SECTION_DIR_X, dirX);

		Vector3 dirY = (_sectioningBoxSideOrigins[2].position - _sectioningBoxSideOrigins[3].position).normalized;
		var distanceY = Vector3.Distance(_sectioningBoxSides[2].position, _sectioningBoxSides[3].position);
		// Pair 2/3 feeds the Z direction and pair 4/5 the Y direction, matching the reorder above.
		Shader.SetGlobalVector(SECTION_DIR_Z, dirY);

		Vector3 dirZ = (_sectioningBoxSideOrigins[4].position - _sectioningBoxSideOrigins[5].position).normalized;
		var distanceZ = Vector3.Distance(_sectioningBoxSides[4].position, _sectioningBoxSides[5].position);
		Shader.SetGlobalVector(SECTION_DIR_Y, dirZ);

		// Extents are world distances between paired sides, given in x, y, z order as pairs 0/1,
		// 4/5, 2/3.
		Shader.SetGlobalVector(SECTION_SCALE, new Vector3(distanceX, distanceZ, distanceY));

		// Converts world size to local scale using only the x component of this object's lossy
		// scale, e.g. distance 2 at scale 0.5 gives 4.
		var scale = transform.lossyScale.x;
		_sectioningBox.localScale = new Vector3(distanceX / scale, distanceZ / scale, distanceY / scale);
	}
	#endregion Public Methods

	#region Unity Methods

	private void OnEnable()
	{
		Shader.EnableKeyword("CLIP_BOX");
	}

	private void OnDisable()
	{
		Shader.DisableKeyword("CLIP_BOX");
	}

	private void Start()
	{
		Shader.EnableKeyword("CLIP_BOX");
	}
	#endregion Unity Methods
}
