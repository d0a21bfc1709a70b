using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using XR.External;

namespace Tallafen.Guides.Comments
{
	/// <summary>
	/// This enum is a compact and easy way to store the comment's type.
	/// Used to distinguish the different types of comments when we need to generalize
	/// comments and add them to one list.
	/// </summary>
	public enum GuideCommentType
	{
		/// <summary>
		/// None is the default before a comment's type is known.
		/// </summary>
		None,
		Text,
		Picture,
		Video
	}
}
