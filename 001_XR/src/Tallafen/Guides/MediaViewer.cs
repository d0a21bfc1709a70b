/*
 * Publishes the most recently awakened viewer as Instance and offers ShowImage entry points that
 * take either a sprite or a texture, with a title.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides {
	public class MediaViewer: MonoBehaviour
	{
		#region Instances
		public static MediaViewer Instance { get; private set; }
		#endregion


		#region Show Methods
		public void ShowImage(Sprite sprite, string title)
		{

		}

		public void ShowImage(Texture2D texture, string title)
		{

		}
		#endregion


		void Awake()
		{
			Instance = this;
		}

	}

}
