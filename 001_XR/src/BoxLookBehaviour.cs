/*
 * Turns this object to one of four fixed local yaw rotations depending on where the main camera
 * is, rechecking twice a second. The camera's horizontal bearing from the object is measured
 * relative to the parent's yaw, wrapped into -180..180 and bucketed into ranges. facing remembers
 * the last choice, so localRotation is only reassigned when the range changes.
 */
using UnityEngine;

public class BoxLookBehaviour : MonoBehaviour
{
    static Quaternion _back = Quaternion.identity;
    static Quaternion _front = Quaternion.Euler(0, 180, 0);
    static Quaternion _left = Quaternion.Euler(0, 90, 0);
    static Quaternion _right = Quaternion.Euler(0, 270, 0);

    float _angleXY;
    Transform _camera;
    float _checkTime;

    Vector3 _relative;
    int facing;

    // Use this for initialization
    void Start()
    {
        _camera = Camera.main.transform;
        _checkTime = 0;
    }

    // Update is called once per frame
    void Update()
    {
        if (Time.time >= _checkTime)
        {
            // Throttles the check to every 0.5 seconds; _checkTime starting at 0 makes the first
            // frame check immediately.
            _checkTime = Time.time + 0.5f;

            _relative = _camera.position - transform.position;
            _angleXY = Mathf.Atan2(_relative.x, _relative.z) * Mathf.Rad2Deg;
            // Subtracting the parent's yaw puts the angle in the parent's frame, matching the
            // localRotation assigned below; this needs a parent. A camera straight along the
            // parent's forward axis gives 0 and selects _back.
            _angleXY -= transform.parent.eulerAngles.y;
            if (_angleXY > 180)
            {
                _angleXY -= 360;
            }
            else if (_angleXY < -180)
            {
                _angleXY += 360;
            }

            if (_angleXY > 135 || _angleXY < -135)
            {
                if (facing != 0)
                {
                    facing = 0;
                    transform.localRotation = _front;
                }
            }
            else if (_angleXY > -45 && _angleXY < 45)
            {
                if (facing != 1)
                {
                    facing = 1;
                    transform.localRotation = _back;
                }
            }
            else if (_angleXY > 4)
            {
                if (facing != 2)
                {
                    facing = 2;
                    transform.localRotation = _left;
                }
            }
            else
            {
                if (facing != 3)
                {
                    facing = 3;
                    transform.localRotation = _right;
                }
            }
        }
    }
}
