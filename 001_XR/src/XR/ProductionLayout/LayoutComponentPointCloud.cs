/*
 * Point-cloud layout component adding a single ReadOneInEveryX setting.
 */
using System;

namespace XR.ProductionLayout {
	public class LayoutComponentPointCloud : LayoutComponent
	{
		public UInt32 ReadOneInEveryX;
	}
}
