/*
 * Checks that VRIKHandler applies a platform motion to the avatar's VRIK solver, moving and
 * turning it about the pivot.
 */
using RaldaVio.Avatar.Holders.Handlers;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;

public class VRIKHandlerTests
{
    [Fact]
    public void PlatformMotionMovesAndTurnsTheSolverAboutThePivot()
    {
        var avatar = new GameObject();
        var solver = avatar.AddComponent<VRIK>().solver;
        solver.position = new Vector3(1, 0, 0);
        var quarterTurn = new Quaternion(0, 0.7071068f, 0, 0.7071068f);
        avatar.AddComponent<VRIKHandler>().VRIKAddPlatformMotion(new Vector3(0, 0, 2), quarterTurn, new Vector3(0, 0, 2));
        // (1,0,0) + (0,0,2) − (0,0,2) = (1,0,0), turned a quarter about y to (0,0,−1), plus the
        // pivot gives (0,0,1).
        Assert.Equal(0, solver.position.x, 5);
        Assert.Equal(0, solver.position.y, 5);
        Assert.Equal(1, solver.position.z, 5);
        Assert.Equal(quarterTurn, solver.rotation);
    }
}
