// Stand-in for Unity's uGUI package (UnityEngine.UI.CoroutineTween): the colour tween that Graphic.CrossFadeColor
// and CrossFadeAlpha run as a coroutine on the graphic, advancing with the frame loop's time.
using System.Collections;
using UnityEngine.Events;

namespace UnityEngine.UI.CoroutineTween
{
    internal struct ColorTween
    {
        public enum ColorTweenMode { All, RGB, Alpha }

        public Color startColor;
        public Color targetColor;
        public ColorTweenMode tweenMode;
        public float duration;
        public bool ignoreTimeScale;
        public UnityAction<Color> onColorChange;

        public void TweenValue(float percentage)
        {
            Color c = Color.Lerp(startColor, targetColor, percentage);
            if (tweenMode == ColorTweenMode.Alpha) { c.r = startColor.r; c.g = startColor.g; c.b = startColor.b; }
            else if (tweenMode == ColorTweenMode.RGB) c.a = startColor.a;
            onColorChange?.Invoke(c);
        }
    }

    /// <summary>Runs one tween at a time on its owner; a new tween stops the running one.</summary>
    internal sealed class TweenRunner
    {
        MonoBehaviour m_Owner;
        IEnumerator m_Tween;

        public void Init(MonoBehaviour owner) => m_Owner = owner;

        static IEnumerator Run(ColorTween tween)
        {
            float elapsed = 0f;
            while (elapsed < tween.duration)
            {
                elapsed += tween.ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                tween.TweenValue(Mathf.Clamp01(elapsed / tween.duration));
                yield return null;
            }
            tween.TweenValue(1f);
        }

        public void StartTween(ColorTween tween)
        {
            if (m_Owner == null) return;
            StopTween();
            if (!m_Owner.gameObject.activeInHierarchy || tween.duration <= 0f)
            {
                tween.TweenValue(1f);
                return;
            }
            m_Tween = Run(tween);
            m_Owner.StartCoroutine(m_Tween);
        }

        public void StopTween()
        {
            if (m_Tween == null) return;
            m_Owner.StopCoroutine(m_Tween);
            m_Tween = null;
        }
    }
}
