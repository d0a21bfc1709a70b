/*
 * Plain data class with one public string field, CintooProjectID, for layouts.
 */
using System;
using System.Xml.Serialization;

namespace XR.ProductionLayout {
	public class LayoutCintooComponent {

		public String CintooProjectID;
	}
}
