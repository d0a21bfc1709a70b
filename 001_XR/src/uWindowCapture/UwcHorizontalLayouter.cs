/*
 * Each frame, places every managed window texture edge to edge along local x, using each object's
 * x scale as its width.
 */
using UnityEngine;

namespace uWindowCapture
{
	[RequireComponent(typeof(UwcWindowTextureManager))]
	public class UwcHorizontalLayouter : UnityEngine.MonoBehaviour
	{
		UwcWindowTextureManager manager_;

		void Awake()
		{
			manager_ = GetComponent<UwcWindowTextureManager>();
		}

		void Update()
		{
			var pos = Vector3.zero;
			foreach (var pair in manager_.windows)
			{
				var uwcTexture = pair.Value;
				var tr = uwcTexture.transform;
				var width = tr.localScale.x;
				// Advancing half a width before and half after placing centres each window; e.g.
				// widths 2 and 4 put the centres at 1 and 4.
				pos += new Vector3(width * 0.5f, 0, 0);
				tr.localPosition = pos;
				pos += new Vector3(width * 0.5f, 0, 0);
			}
		}
	}
} // end namespace
