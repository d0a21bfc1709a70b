/*
 * Declares two contracts for nodes of a scan tree: one holds node data and its Transform, the
 * other is set up from a parent WorkzoneNodeData and drives visibility and UI row callbacks.
 */
using System;
using UnityEngine;

namespace DalriRa
{
	public interface ICintooNode
	{
		void SetCintooNodeData(CintooNodeData cintooNodeData);
		CintooNodeData GetCintooNodeData();
		Transform GetNodeTransform();
		CintooNodeType GetCintooNodeType();
		string GetCintooNodeID();
		string GetCintooNodeName();
		uint GetCintooMeshPartCount();
	}

	public interface ICintooUpdatable
	{
		void Initialize(WorkzoneNodeData parentWorkzone);
		void SetCintooUpdatableVisibility(bool visible);
		CintooNodeType GetCintooNodeType();
		string GetCintooNodeID();
		string GetCintooNodeName();
		Action GetOnUIRowSelectedAction();
		Action<bool> GetOnUIRowToggleSelectionAction();
	}
}
