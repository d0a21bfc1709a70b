/*
 * Drives a circular progress widget that shows either a fill image for a known fraction or a
 * spinner when progress is unknown. The text label is hidden when the message is null or empty.
 * Both show methods activate the widget, set the label and switch on exactly one of the two
 * visuals, while Hide switches everything off. Awake starts in indeterminate mode, and Update
 * rotates the spinner only while the spinner is active.
 */
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.UI
{
	/// <summary>
	/// Provides an interface to view progress in a circular UI
	/// </summary>
	public class CircularProgressDisplay : MonoBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI _text;
		
		[Header("Progress 01")]
		[SerializeField]
		private Image _progressFill01Image;

		[Header("Indeterminate")]
		[SerializeField]
		private Image _indeterminateSpinner;
		[SerializeField]
		private float _rotationSpeed = 5f;
		private Transform _spinnerTransform = null;


		public void ShowProgress01( float value, string message = null )
		{
			gameObject.SetActive( true );
			SetMessage( message );
			
			_progressFill01Image.gameObject.SetActive( true );
			_indeterminateSpinner.gameObject.SetActive( false );
			_progressFill01Image.fillAmount = value;
		}

		public void ShowProgressIndeterminate( string message = null )
		{
			gameObject.SetActive( true );
			SetMessage( message );
			
			_indeterminateSpinner.transform.localEulerAngles = Vector3.zero;
			_indeterminateSpinner.gameObject.SetActive( true );
			_progressFill01Image.gameObject.SetActive( false );
		}

		public void SetMessage( string message = null )
		{
			_text.text = message;
			_text.gameObject.SetActive( !string.IsNullOrEmpty( message ) );
		}

		public void Hide()
		{
			gameObject.SetActive( false );
			_indeterminateSpinner.gameObject.SetActive( false );
			_progressFill01Image.gameObject.SetActive( false );
		}

		private void Awake()
		{
			ShowProgressIndeterminate();
		}

		private void Update()
		{
			if( _indeterminateSpinner.gameObject.activeSelf == true )
			{
				if( _spinnerTransform == null )
				{
					_spinnerTransform = _indeterminateSpinner.transform;
				}

				// _rotationSpeed is in degrees per second: at the default of 5 and a 0.02 s frame,
				// the z angle drops by 0.1 degrees.
				var angleForFrame = _rotationSpeed * Time.deltaTime;
				_spinnerTransform.localEulerAngles = new Vector3( 
					_spinnerTransform.localEulerAngles.x,
					_spinnerTransform.localEulerAngles.y,
					_spinnerTransform.localEulerAngles.z - angleForFrame );
			}
		}
	}
}
