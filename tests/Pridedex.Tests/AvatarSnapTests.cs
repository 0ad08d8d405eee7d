/*
 * Checks how AvatarSnap.Mark changes a remote avatar's drawn position. Without a mark, the avatar
 * eases toward its target. On the tick after Mark, it jumps straight to the marked point. Moves of
 * under half a metre are still eased. Once the mark lapses, large moves are eased again.
 */
using UnityEngine;
using Xunit;

namespace Pridedex.Tests;

[Collection("engine")]
public class AvatarSnapTests
{
    private static PlayerAvatarVisuals RemoteAvatar()
    {
        Patched.Fresh();
        Photon.Pun.PhotonNetwork.OfflineMode = false;
        PlayerAvatar avatar = new GameObject("remote").AddComponent<PlayerAvatar>();
        PlayerAvatarVisuals visuals = new GameObject("visuals").AddComponent<PlayerAvatarVisuals>();
        visuals.playerAvatar = avatar;
        avatar.clientPositionCurrent = new Vector3(10f, 0f, 0f);
        return visuals;
    }

    [Fact]
    public void MarkedAvatarIsDrawnWhereItWasPutForOneSecond()
    {
        PlayerAvatarVisuals visuals = RemoteAvatar();
        Engine.Tick();
        Assert.True(visuals.visualPosition.x < 5f);

        AvatarSnap.Mark(visuals.playerAvatar, new Vector3(10f, 0f, 0f));
        Engine.Tick();
        Assert.Equal(new Vector3(10f, 0f, 0f), visuals.visualPosition);
        Assert.Equal(new Vector3(10f, 0f, 0f), visuals.transform.position);

        // Within half a metre the game's own smoothing is left alone.
        visuals.playerAvatar.clientPositionCurrent = new Vector3(10.4f, 0f, 0f);
        Engine.Tick();
        Assert.True(visuals.visualPosition.x < 10.4f);

        // Seventy more ticks outlast the mark, so the later jump to 20 on x is eased again and
        // stays short of 15.
        for (int i = 0; i < 70; i++) Engine.Tick();
        Assert.False(AvatarSnap.Active(visuals.playerAvatar));
        visuals.playerAvatar.clientPositionCurrent = new Vector3(20f, 0f, 0f);
        Engine.Tick();
        Assert.True(visuals.visualPosition.x < 15f);
    }
}
