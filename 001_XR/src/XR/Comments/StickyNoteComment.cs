/*
 * Gives the base sticky note a TextMeshPro input field, whose GameObject and current text are read
 * through the two overrides.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace XR.Comments
{
	public class StickyNoteComment : BaseStickyNoteComment
	{
		[SerializeField]
		private TMP_InputField _inputField = null;
		
		protected override GameObject InputFieldGameObject => _inputField.gameObject;
		protected override string InputFieldText => _inputField.text;
	}
}
