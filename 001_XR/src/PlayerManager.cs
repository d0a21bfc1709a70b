using UnityEngine;

/// <summary>
/// This class is for making the player part of the experience.
/// This is attached to the player object.
/// </summary>
public class PlayerManager : MonoBehaviour
{
    private            ApplicationManager _appManager;
    
    public static PlayerManager Instance { get; private set; }

    /// <summary>
    /// Registers with ApplicationManager on Awake so it knows the player is ready; cleared in
    /// OnDestroy.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        
        _appManager = ApplicationManager.Instance;
        _appManager.SetPlayerManagerReadyStatus(true, this);
    }
    
    private void OnDestroy()
    {
        _appManager.SetPlayerManagerReadyStatus(false, null);
    }
}
