/*
 * Passes a moving platform's position and rotation change to the VRIK solver on this GameObject,
 * so the solved body follows the platform.
 */
using RootMotion.FinalIK;
using UnityEngine;

namespace RaldaVio.Avatar.Holders.Handlers
{
	/// <summary>
	/// Handles VRIK.
	/// </summary>
	public class VRIKHandler : MonoBehaviour
	{
		#region Public methods

		public void VRIKAddPlatformMotion(Vector3 deltaPosition, Quaternion deltaRotation, Vector3 platformPivot)
		{
			// Needs a VRIK component on this same GameObject, which is looked up again on every
			// call.
			GetComponent<VRIK>().solver.AddPlatformMotion(deltaPosition, deltaRotation, platformPivot);
		}

		#endregion Public methods
	}
}
