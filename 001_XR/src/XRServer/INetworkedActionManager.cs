using System.Collections.Generic;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// What NetworkedBehaviourManager hands the networked actions to. Each action carries its
    /// action type (a NetworkedActionType number), the model it refers to and an action id; the
    /// manager applies it to the controller of that type. It also keeps the state of each action
    /// type, which a user joining later is sent, whole or in chunks.
    /// </summary>
    public interface INetworkedActionManager
    {
        void Initialise();
        void ClearStates();
        /// <summary>
        /// The state of the session by action type.
        /// </summary>
        Dictionary<int, byte[]> GetStatesOfSession();

        void SetState(int actionType, byte[] state);
        void SendStateAlert(int actionType, int numberOfSegments);
        void SendChunk(int actionType, byte[] chunk);

        void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s);
        void PerformIntAction(int actionType, int modelRef, int actionId, int value);
        void PerformBoolAction(int actionType, int modelRef, int actionId, bool value);
        void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value);
        void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue);
        void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text);
        void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts);
        void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text);
        void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors);
        void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue);
        void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text);
        void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2);
        void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue);
        void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue);
        void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs);
        void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue);
        void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2);
    }
}
