/*
 * Initialise fills the texts and colour from a tag once, then RepositionPanel places the panel;
 * CintooHelpers.CreateTagPropertiesPanel calls them in that order. Placement uses the main
 * camera's pose at the moment RepositionPanel is called.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DalriRa
{
    /// <summary>
    /// Shows one Cintoo tag's name/value properties in its group colour, in front of the user. The
    /// tag keeps at most one open; closing destroys the panel.
    /// </summary>
    public class CintooTagPropertiesPanel : MonoBehaviour
    {
        [SerializeField] private Text _titleText;
        [SerializeField] private Text _propertiesText;
        [SerializeField] private Image _tagColourImage;

        [Header("Placement")]
        [SerializeField] private float _distanceFromUser = 0.8f;
        /// <summary>
        /// A negative offset sets the panel below eye level, here 0.1 units lower.
        /// </summary>
        [SerializeField] private float _heightOffset = -0.1f;

        private CintooTagData _tagData;

        public CintooTagData TagData => _tagData;

        public void Initialise(CintooTagData tagData)
        {
            _tagData = tagData;
            name = "Cintoo Tag Properties " + tagData.ID;

            if (_titleText != null)
            {
                _titleText.text = tagData.TagType == CintooTagType.TagGroup ? "Tag List " + tagData.ID : "Tag " + tagData.ID;
            }

            if (_propertiesText != null)
            {
                var builder = new StringBuilder();
                // Each property becomes one line, such as "ID: abc".
                foreach (var property in tagData.GetProperties())
                {
                    builder.Append(property.Item1).Append(": ").AppendLine(property.Item2);
                }
                _propertiesText.text = builder.ToString();
            }

            if (_tagColourImage != null)
            {
                _tagColourImage.color = tagData.TagGroupColor;
            }
        }

        /// <summary>
        /// Puts the panel in front of the user's view, level, turned to face them.
        /// </summary>
        public void RepositionPanel()
        {
            var camera = Camera.main;
            if (camera == null) return;

            Transform view = camera.transform;
            Vector3 forward = Vector3.ProjectOnPlane(view.forward, Vector3.up);
            // Looking straight up or down leaves almost no flat forward (length under 0.01), so
            // the camera's up, flattened, gives the direction instead.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(view.up, Vector3.up);
            }
            forward.Normalize();

            // A camera at (0, 1.6, 0) facing +Z gives a panel at (0, 1.5, 0.8) with the defaults.
            transform.position = view.position + forward * _distanceFromUser + Vector3.up * _heightOffset;
            // The panel's forward points away from the user, along the same flat direction.
            transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        }

        public void ClosePanelButtonPressed()
        {
            Destroy(gameObject);
        }
    }
}
