using System.Collections;
using UnityEngine;

/// <summary>
/// This class exposes methods to fade out the XR user's vision to a specified colour (to a specified opacity).
/// It should be used by triggering the 'Instance.StartFade()' method.
/// Based on the example script provided here https://docs.unity3d.com/ScriptReference/MonoBehaviour.OnRenderImage.html
/// </summary>
public class CameraFadeManager : MonoBehaviour
{
    /// <summary>
    /// Set in Start, so another object's Awake may still see null here.
    /// </summary>
    public static CameraFadeManager Instance { get; private set; }

    [SerializeField] private Renderer _fadePlaneRenderer = default;
    [SerializeField] private Material _fadePlaneMatOriginal = default;

    Material _fadePlaneMatInstance;

    void Start()
    {
        Instance = this;
        // A copy, so colour changes leave the shared material asset untouched.
        _fadePlaneMatInstance = Instantiate(_fadePlaneMatOriginal);
        _fadePlaneRenderer.material = _fadePlaneMatInstance;
    }

    public void StartFade(Color fadeTo)
    {
        StartCoroutine(Fade(fadeTo));
    }

    /// <summary>
    /// Fades to opaque black over 0.1 s, then back to transparent over 0.1 s. The second fade
    /// starts from the colour the first ended on.
    /// </summary>
    public void StartTeleportFade()
    {
        Color fadeOutColour = Color.black;
        Color fadeInColour = new Color(0,0,0,0f);

        FadeToColorOverTime(fadeOutColour, 0.1f, () => {
            //then fade back in
            FadeToColorOverTime(fadeInColour, 0.1f);
        });
    }

    IEnumerator Fade(Color fadeto)
    {
        // Once faded out again we can remove the black colour so that the user doesn't see a black screen if the fadeout shader fails
        if (fadeto.a > 0)
        {
            _fadePlaneMatInstance.color = fadeto;
            yield break;
        }

        // Minor delay to allow for AR screen to load without notice to user
        yield return new WaitForSeconds(0.1f);
        _fadePlaneMatInstance.color = fadeto;
    }

    /// <summary>
    /// Fades the screen to the specified colour over the given total time.
    /// An action can be provided to be triggered once the specified time is up
    /// </summary>
    public void FadeToColorOverTime(Color targetColor, float timeInSeconds, System.Action fadeCompleteCallback = null)
    {
        StartCoroutine(FadeToColorOverTimeAsync(targetColor, timeInSeconds, fadeCompleteCallback));
    }

    /// <summary>
    /// Fades are never cancelled. Overlapping fades each write the colour every frame until they
    /// finish.
    /// </summary>
    IEnumerator FadeToColorOverTimeAsync(Color targetColor, float totalTime, System.Action fadeCompleteCallback = null)
    {
        var startingColor = _fadePlaneMatInstance.color;

        var startTime = Time.time;
        var elapsedTime = 0f;

        // Perform the lerp
        while (elapsedTime < totalTime)
        {
            float progress = elapsedTime / totalTime;
            _fadePlaneMatInstance.color = Color.Lerp(startingColor, targetColor, progress);

            // Increment elapsed time
            elapsedTime = Time.time - startTime;
            yield return null;
        }

        // Ensure the colour is set to the target colour when we finished the lerp
        _fadePlaneMatInstance.color = targetColor;

        if (fadeCompleteCallback != null)
            fadeCompleteCallback();
    }
}
