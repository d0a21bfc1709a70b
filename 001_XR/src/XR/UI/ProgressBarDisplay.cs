/*
 * Shows a fill bar for known progress and a bouncing indicator while progress is exactly 0.
 * SetProgress sets the fill directly, and Update then damps it toward the target with SmoothDamp
 * and hides the indicator. At zero, Update empties the bar and slides the indicator back and forth
 * across the bar's free width.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.General
{
	public class ProgressBarDisplay : MonoBehaviour
	{
		[SerializeField]
		private Image _progressBar;

		[SerializeField]
		private RectTransform _indeterminateIndicator;
		
		private float _progress;
		
		private bool _isIndeterminate;
		
		private float _indeterminateTime;
		
		private float _maxX;

		private float _value;

		private float _velocity;

		public void SetProgress( float progress )
		{
			_progress = progress;
			_progressBar.fillAmount = _progress;
		}

		private void Update()
		{
			if ( _progress == 0 )
			{
				_progressBar.fillAmount = 0;
				_value = (Time.time - _indeterminateTime);
				if ( _value >= 0f )
				{
					if ( _isIndeterminate == false )
					{
						_isIndeterminate = true;
						_indeterminateIndicator.gameObject.SetActive( true );
						_maxX = _progressBar.rectTransform.rect.width - _indeterminateIndicator.rect.width;
					}
					// For a 200-wide bar and a 20-wide indicator, _maxX is 180, so the indicator
					// moves 90 units a second and reverses every 2 s.
					_indeterminateIndicator.anchoredPosition = new Vector2( Mathf.PingPong( _value * _maxX / 2, _maxX ), 0f );
				}
			}
			else
			{
				_progressBar.fillAmount = Mathf.SmoothDamp( _progressBar.fillAmount, _progress, ref _velocity, .2f );
				if ( _isIndeterminate == true )
				{
					_indeterminateIndicator.gameObject.SetActive( false );
					_isIndeterminate = false;
				}
			}
		}
	}
}
