// Stand-in for Final IK's VRIK component and its solver: only the platform motion that
// VRIKHandler hands on. Not Final IK's code; the solver keeps just the pose it carries.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class VRIK : MonoBehaviour
    {
        public IKSolverVR solver = new IKSolverVR();
    }

    public class IKSolverVR
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        /// <summary>Moves by deltaPosition, then turns by deltaRotation about platformPivot.</summary>
        public void AddPlatformMotion(Vector3 deltaPosition, Quaternion deltaRotation, Vector3 platformPivot)
        {
            position = platformPivot + deltaRotation * (position + deltaPosition - platformPivot);
            rotation = deltaRotation * rotation;
        }
    }
}
