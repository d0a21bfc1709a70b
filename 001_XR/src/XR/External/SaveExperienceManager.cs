/*
 * Extends the base layout update by storing the update array's third element, cast to its
 * component type, on the layout.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.ProductionLayout;

namespace XR.External
{
	public class SaveExperienceManager : BaseSaveExperienceManager
	{
		protected override Layout UpdateLayout(object[] updatedLayoutData)
		{
			Layout layout = base.UpdateLayout(updatedLayoutData);

			layout.CintooComponent = (LayoutCintooComponent)updatedLayoutData[2];

			return layout;
		}
	}
}
