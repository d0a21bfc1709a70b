/*
 * Loads CAD files and ungrouped bin files asynchronously, reporting completion, error state and
 * text, and whether a load can be cancelled; Clear and SetModelLayers handle the loaded model.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.External;

namespace XR.CADLoad
{
	public interface ILoadManager
	{
		bool CanCancel { get; }
		bool IsComplete { get; }
		bool IsError { get; }
		string Error { get; }

		void CancelLoad();
		Task<LoadManagerResult> ManageAsync(CADFile file, bool isComponent = false);
		Task<LoadManagerResult> ManageUngroupAsync(string folderPath, string binFileName);
		void SetModelLayers(Transform modelRoot);
		void Clear();
	}
}
