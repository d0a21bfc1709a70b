using UnityEngine;

/// <summary>
/// This approach is used to allow for the use of Unity Events which supply the destroy feature.
/// </summary>
public class DestroyOnStart : MonoBehaviour
{
    #region Standard Method Overrides

    // Start is called before the first frame update
    private void Start()
    {
        Destroy(gameObject);
    }

    #endregion //Standard Method Overrides
}
