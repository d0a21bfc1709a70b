/*
 * Reports the anchor id for sharing: the stored name only when it parses as a GUID other than
 * Guid.Empty, and the NoAnchor sentinel otherwise, including when the name is null.
 */
using System;
using UnityEngine;
using XR.External;

namespace XR.MultiUserClient
{
	public class SharedAnchorManager : MonoBehaviour
	{
		private const string NO_ANCHOR = "NoAnchor";
		private string _anchorName = null;

		public string AnchorId
		{
			get
			{
				return Guid.TryParse(_anchorName, out var guid) && guid != Guid.Empty ? _anchorName : NO_ANCHOR;
			}
		}

		public static string DefaultAnchorId
		{
			get
			{
				return NO_ANCHOR;
			}
		}
	}
}
