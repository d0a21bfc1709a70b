/*
 * Root of the deserialized shrinkwrap XML. It forwards scene lookup and visibility toggling to its
 * ShrinkwrapInternals.
 */
using System.Xml.Serialization;

namespace TS_Shrinkwrap
{
	[XmlRoot("Shrinkwrap")]
	public class ShrinkwrapDefinition
	{
		/// <summary>
		/// Starts true, so the first toggle passes false and hides the internal objects.
		/// </summary>
		bool _currentVisibility = true;

		[XmlElement("ArrayOfInternalObject")] public ShrinkwrapInternals ShrinkwrapInternals;

		public void InitializeReferences()
		{
			ShrinkwrapInternals.InitializeReferences();
		}

        public void ToggleInternalObjectsVisibility()
        {
            _currentVisibility = !_currentVisibility;
            ShrinkwrapInternals.ToggleInternalObjectsVisibility(_currentVisibility);
		}
	}
}
