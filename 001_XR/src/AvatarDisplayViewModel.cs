/*
 * Builds an avatar's visible parts from avatar data and, every frame, keeps the avatar upright
 * while splitting head pitch between the body and the neck. Awake hides every part, and
 * ConfigureAvatar then turns on only the chosen ones, so it must run after Awake. Start caches two
 * ancestors of this object as the avatar root and the root. LateUpdate reads the root's rotation,
 * limits neck pitch to 55 degrees either way, tilts the avatar root by any excess, then shifts the
 * avatar root against the pivot's offset.
 */
using UnityEngine;

public class AvatarDisplayViewModel : MonoBehaviour
{
    [SerializeField] Transform neckJoint = null;
    [SerializeField] Transform pivotPoint = null;
    [SerializeField] GameObject headHair = null;
    [SerializeField] GameObject headNoHair = null;
    [SerializeField] GameObject torso = null;
    [SerializeField] GameObject capNoHair = null;
    [SerializeField] GameObject capHair = null;
    [SerializeField] GameObject glasses = null;
    [SerializeField] GameObject headset = null;

    Quaternion _targetBodyRotaion;
    Quaternion _targetNeckRotaion;
    Vector3 _angles;
    Transform _root;
    Transform _avatarRoot;

    /// <summary>
    /// Only activates parts and never deactivates any, so the result depends on Awake having hidden
    /// everything first.
    /// </summary>
    public void ConfigureAvatar(XRServer.AvatarData data)
    {
        // Turn on head with hair style
        if (data.body.HasFlag(XRServer.AvatarBody.Head))
        {
            // Hair and CapWithHair use the head with hair, and every other headwear value uses the
            // head without hair.
            if (data.headwear == XRServer.AvatarHeadwear.Hair || 
                data.headwear == XRServer.AvatarHeadwear.CapWithHair)
            {
                headHair.SetActive(true);
            }
            else
            {
                headNoHair.SetActive(true);
            }
        }

        // Turn on headwear
        if (data.headwear == XRServer.AvatarHeadwear.Cap)
        {
            capNoHair.SetActive(true);
        }
        else if (data.headwear == XRServer.AvatarHeadwear.CapWithHair)
        {
            capHair.SetActive(true);
        }

        // Turn on glasses
        if (data.eyewear == XRServer.AvatarEyewear.Glasses)
        {
            glasses.SetActive(true);
        }
        else if (data.eyewear == XRServer.AvatarEyewear.HMD)
        {
            headset.SetActive(true);
        }

        // Turn on torso with color
        if (data.body.HasFlag(XRServer.AvatarBody.Torso))
        {
            torso.SetActive(true);
            Renderer renderer = torso.GetComponentInChildren<Renderer>();
            if (renderer != null)
            {
                // Builds a new material from the renderer's current one, tints the copy with the
                // avatar colour, then assigns it back to the renderer.
                Material mat = new Material(renderer.material);
                mat.color = data.colour;
                renderer.material = mat;
            }
        }
    }

    void Awake()
    {
        headHair.SetActive(false);
        headNoHair.SetActive(false);
        torso.SetActive(false);
        capNoHair.SetActive(false);
        capHair.SetActive(false);
        glasses.SetActive(false);
        headset.SetActive(false);
    }

    void Start()
    {
        // Expects this object to sit exactly two levels below the avatar root, and the avatar root
        // to have a parent of its own.
        _avatarRoot = transform.parent.parent;
        _root = _avatarRoot.parent;
    }

    void LateUpdate()
    {
        _angles = _root.rotation.eulerAngles;
        float pitch = _angles.x;
        while (pitch < 0f) pitch += 360f;
        // Brings pitch into the range -180 to 180, e.g. an eulerAngles.x of 300 becomes -60.
        pitch = pitch % 360f;
        if (pitch > 180f) pitch -= 360f;
        // Example: a pitch of 70 gives an excess of 15 for the body and 55 for the neck, and a
        // pitch of -60 gives -5 and -55.
        if (Mathf.Abs(pitch) > 55f)
        {
            // Add a negative compensation
            float excessPitch = pitch - Mathf.Sign(pitch) * 55f;
            _avatarRoot.rotation = Quaternion.Euler(excessPitch, _angles.y, 0f);
            // Prevent the head from straining
            _angles.x = Mathf.Sign(pitch) * 55f;
        }
        else
        {
            // Within the limit the body keeps only the yaw, and the neck carries all of the pitch.
            _avatarRoot.rotation = Quaternion.Euler(0f, _angles.y, 0f);
        }
        // The neck takes the limited pitch and the root's roll, while yaw is already carried by
        // the avatar root.
        neckJoint.localRotation = Quaternion.Euler(_angles.x, 0f, _angles.z);
        // Moves the avatar root by the negated position of the pivot in the root's local space, so
        // the tilt above does not carry the pivot away from the root.
        _avatarRoot.Translate(- _root.InverseTransformPoint(pivotPoint.position));
    }
}
